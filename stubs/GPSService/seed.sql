-- Project 1 of the GPSService stand-in: the tables and columns that the app's SQL names, a few
-- employees in two areas and two work groups (Anne Brown a former resident), and the clockings.
CREATE TABLE template_1006 (DOC_ID INTEGER PRIMARY KEY, CARERSSurname TEXT, CARERSFirstName TEXT, CARERSPOVA TEXT, CARERSOnlineID TEXT, CARERSFormerResident INTEGER);
CREATE TABLE TEMPLATE_20119 (CarerAreasRefId INTEGER, CarerAreasDescription TEXT);
CREATE TABLE TEMPLATE_30002 (DOC_ID INTEGER PRIMARY KEY, GroupDescDescription TEXT);
CREATE TABLE TEMPLATE_50000 (GroupMemberNameRef INTEGER, GroupMemberRefId INTEGER);
CREATE TABLE Clockings (time TEXT, EmployeeID TEXT, ClientID TEXT, direction TEXT, term TEXT, appid TEXT);
INSERT INTO template_1006 VALUES (1, 'Smith', 'John', '', '1234', 0), (2, 'Jones', 'Mary', '', '2345', 0), (3, 'Brown', 'Anne', '', '3456', 1), (4, 'Taylor', 'Peter', '', '4567', 0);
INSERT INTO TEMPLATE_20119 VALUES (1, 'North Wing'), (2, 'South Wing'), (3, 'North Wing'), (4, 'South Wing');
INSERT INTO TEMPLATE_30002 VALUES (1, 'Nurses'), (2, 'Carers');
INSERT INTO TEMPLATE_50000 VALUES (1, 1), (2, 2), (3, 1), (4, 1);
