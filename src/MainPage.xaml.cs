/*
 * Shows a clock-in page that lists employees and starts a clock-in or clock-out for the one
 * chosen. The constructor restores server, project, unit, client, mode and the selected areas or
 * work groups from the application properties. It then runs UpdatePickers, which builds an SQL
 * filter from those choices. CallServerFunctionRetry posts the filter AES-encrypted and
 * hex-encoded, and hands the decrypted reply to HandleReturn1006. getReturnedRows splits that
 * reply into rows that fill the picker. The clock buttons find the chosen row and open a PIN page,
 * and they stay disabled until a load succeeds.
 */
using PCLCrypto;

namespace ClockInByArea {
    public partial class MainPage : global::Xamarin.Forms.ContentPage {
        /// <summary>
        /// Set by the constructor to the newest page; UpdatePickers sends its request through this
        /// reference rather than through this.
        /// </summary>
        public static MainPage mp;
        /// <summary>
        /// True filters employees by selected work groups, false by selected areas; read from the
        /// "Mode" property.
        /// </summary>
        public bool m_bMode;
        /// <summary>
        /// Rows from the last non-empty employee load, indexed as the SELECT columns (0 DOC_ID, 1
        /// surname, 2 first name, 3 CARERSPOVA, 4 CARERSOnlineID); null until a load succeeds.
        /// </summary>
        string[][] szEmployeeDetails;
        public string m_szServer = "";
        /// <summary>
        /// Appended as nProject to every request body built by CallServerFunctionRetry.
        /// </summary>
        public int m_nProject = 1;
        public string m_szUnitID = "1";
        public string m_szClientID = "";
        public string m_szAppID = "1.0";
        public System.Collections.Generic.List<string> selectedAreas = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> selectedWorkGroups = new System.Collections.Generic.List<string>();
		public MainPage()
		{
            MainPage.mp = this;
			InitializeComponent();
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);
            // Each setting is applied only when its key exists, so a first run keeps the field
            // defaults above.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("IPAddress"))
            {
                m_szServer = Xamarin.Forms.Application.Current.Properties["IPAddress"] as string;
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Project"))
            {
                // A missing, non-string or unparsable value becomes 0 through Int32Parse.
                m_nProject = Int32Parse(Xamarin.Forms.Application.Current.Properties["Project"] as string);
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("UnitID"))
            {
                m_szUnitID = Xamarin.Forms.Application.Current.Properties["UnitID"] as string;
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("ClientID"))
            {
                m_szClientID = Xamarin.Forms.Application.Current.Properties["ClientID"]as string;
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Mode"))
            {
                m_bMode = (bool)Xamarin.Forms.Application.Current.Properties["Mode"];
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Areas"))
            {
                string szAreas = Xamarin.Forms.Application.Current.Properties["Areas"] as string;
                int nStart = 0; int nSemiColon = 0;
                // The saved list is a sequence of entries each ending in ";;;"; text after the
                // last separator is dropped, e.g. "North;;;South;;;" gives North and South, but
                // "North;;;South" gives only North.
                while ((nSemiColon = szAreas.IndexOf(";;;", nStart)) != -1)
                {
                    selectedAreas.Add(szAreas.Substring(nStart, nSemiColon - nStart));
                    nStart = nSemiColon + 3;
                }
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("WorkGroups"))
            {
                string szWorkGroups = Xamarin.Forms.Application.Current.Properties["WorkGroups"] as string;
                int nStart = 0; int nSemiColon = 0;
                while ((nSemiColon = szWorkGroups.IndexOf(";;;", nStart)) != -1)
                {
                    selectedWorkGroups.Add(szWorkGroups.Substring(nStart, nSemiColon - nStart));
                    nStart = nSemiColon + 3;
                }
            }
            // Loads the employee list at once, so the server address must already be restored
            // above.
            UpdatePickers();
        }
        /// <summary>
        /// Resets the picker and disables both buttons, then requests matching employees; the
        /// buttons come back only when HandleReturn1006 gets a non-empty reply.
        /// </summary>
        void UpdatePickers()
        {
            cbEmployees.Items.Clear();
            cbEmployees.Items.Add("<Select Employee>");
            cbEmployees.SelectedIndex = 0;
            btnClockIn.IsEnabled = false;
            btnClockOut.IsEnabled = false;
            string szSend = "";
            if (m_bMode)
            {
                foreach (string workGroup in selectedWorkGroups)
                {
                    // Each name is quoted with embedded quotes doubled for an SQL IN list, e.g. A
                    // and O'Neil give 'A','O''Neil',; the trailing comma is cut below.
                    szSend += "'" + workGroup.Replace("'", "''") + "',";
                }
            }
            else
            {
                foreach (string area in selectedAreas)
                {
                    szSend += "'" + area.Replace("'", "''") + "',";
                }
            }
            // With nothing selected no request is sent, so the picker holds only the placeholder
            // and the buttons stay disabled.
            if (szSend.Length > 0)
            {
                szSend = szSend.Substring(0, szSend.Length - 1);
                string szSQL = "select DOC_ID, CARERSSurname, CARERSFirstName, CARERSPOVA, CARERSOnlineID from template_1006 where CARERSFormerResident=0 and DOC_ID>0 and (Exists(select 1 from TEMPLATE_20119 where TEMPLATE_20119.CarerAreasRefId=TEMPLATE_1006.DOC_ID And TEMPLATE_20119.CarerAreasDescription in (" + szSend + "))) order by CARERSSurname, CARERSFirstName ";
                if (m_bMode)
                {
                    // Work-group mode reaches employees through group-membership rows instead of
                    // the area rows used above.
                    szSQL = "select DOC_ID, CARERSSurname, CARERSFirstName, CARERSPOVA, CARERSOnlineID from template_1006 where CARERSFormerResident=0 and DOC_ID>0 and (Exists(select 1 from TEMPLATE_50000, TEMPLATE_30002 where TEMPLATE_50000.GroupMemberNameRef=TEMPLATE_1006.DOC_ID And TEMPLATE_50000.GroupMemberRefId=TEMPLATE_30002.DOC_ID and TEMPLATE_30002.GroupDescDescription in (" + szSend + "))) order by CARERSSurname, CARERSFirstName ";
                }
                // The SQL is encrypted and hex-encoded so it can travel in the form body; the
                // reply is decrypted before HandleReturn1006 sees it.
                mp.CallServerFunctionRetry("GetSQLData?TID=1006&szSQL=" + mp.Encrypt(szSQL), false, HandleReturn1006, true);
            }
        }
        /// <summary>
        /// An empty reply, which is also what a failed call delivers, leaves the picker and buttons
        /// as UpdatePickers left them; always returns true.
        /// </summary>
        public bool HandleReturn1006(string szIn)
        {
            if (!string.IsNullOrEmpty(szIn))
            {
                cbEmployees.Items.Clear();
                cbEmployees.Items.Add("<Select Employee>");
                cbEmployees.SelectedIndex = 0;
                szEmployeeDetails = mp.getReturnedRows(szIn);
                foreach (string[] row in szEmployeeDetails)
                {
                    // Shown as "First Surname"; the clock handlers rebuild this same string to
                    // find the row again.
                    string szEmployee = row[2] + " " + row[1];
                    cbEmployees.Items.Add(szEmployee);
                }
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
            }
            return true;
        }
        /// <summary>
        /// Returns 0 for null, empty or unparsable input instead of throwing, e.g. "12" gives 12
        /// and "abc" gives 0.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            if (szIn == null)
            {
                return 0;
            }
            if (szIn == "")
            {
                return 0;
            }
            try
            {
                return int.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Decrypts the whole buffer with the given algorithm and key; any exception makes it
        /// return null, which Decrypt turns into an empty string.
        /// </summary>
        private byte[] decryptDataBuffer(byte[] derivedKeyBuffer, byte[] stringToDecrypt, PCLCrypto.SymmetricAlgorithm algNameString, int keysize, byte[] ivBuffer)
        {
            byte[] decryptBuff = null;

            try
            {
                var cipherTextBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(stringToDecrypt);
                var mKeyAlgProv = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algNameString);
                var offlineKeyBuffer = mKeyAlgProv.CreateSymmetricKey(derivedKeyBuffer);
                decryptBuff = PCLCrypto.WinRTCrypto.CryptographicEngine.Decrypt(offlineKeyBuffer, cipherTextBuffer, null);
            }
            catch (System.Exception)
            {
            }

            return decryptBuff;

        }

        /// <summary>
        /// Reverses Encrypt: turns uppercase hex pairs into bytes, decrypts them with the same key
        /// and AES-ECB, and reads the result as UTF-8.
        /// </summary>
        public string Decrypt(string szInput)
        {
            PCLCrypto.SymmetricAlgorithm algNameString = PCLCrypto.SymmetricAlgorithm.AesEcb;
            string szKey = "YOUR-32-CHARACTER-SECRET-KEY-XXX";
            int i;
            // Two characters make one byte, e.g. "4A" gives 4*16+10 = 74; an odd final character
            // is ignored.
            byte[] enBuf = new byte[szInput.Length / 2];
            for (i = 0; i < szInput.Length / 2; i++)
            {
                uint nChar1 = szInput[i * 2];
                uint nChar2 = szInput[i * 2 + 1];
                uint nByte = 0;
                // Only uppercase A-F and digits are read, matching the "X2" format Encrypt writes.
                if (nChar1 >= 'A' && nChar1 <= 'F')
                {
                    nByte = ((nChar1 - 'A') + 10) * 16;
                }
                else if (nChar1 >= '0' && nChar1 <= '9')
                {
                    nByte = (nChar1 - '0') * 16;
                }
                else
                {
                    nByte = 0;
                }
                if (nChar2 >= 'A' && nChar2 <= 'F')
                {
                    nByte += ((nChar2 - 'A') + 10);
                }
                else if (nChar2 >= '0' && nChar2 <= '9')
                {
                    nByte += (nChar2 - '0');
                }
                else
                {
                    nByte = 0;
                }
                enBuf[i] = (byte)nByte;
            }
            var derivedKeyBufferLocal = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szKey, System.Text.Encoding.UTF8);
            var ivBufferLocal = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);
            byte[] outputBuffer = decryptDataBuffer(derivedKeyBufferLocal, enBuf, algNameString, derivedKeyBufferLocal.Length, ivBufferLocal);
            if (outputBuffer == null)
            {
                return "";
            }
            return PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertBinaryToString(System.Text.Encoding.UTF8, outputBuffer);
        }

        /// <summary>
        /// Encrypts with the given algorithm and key and copies the result out; any exception
        /// leaves the result null.
        /// </summary>
        private byte[] encryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToEncrypt, PCLCrypto.SymmetricAlgorithm algNameString, int keysize, byte[] ivBuffer)
        {
            byte[] encryptBuff = null;

            try
            {
                var mKeyAlgProv = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algNameString);
                var offlineKeyBuffer = mKeyAlgProv.CreateSymmetricKey(derivedKeyBuffer);
                var bufferToEncryptLocal = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToEncrypt);
                var encryptedBuffer = PCLCrypto.WinRTCrypto.CryptographicEngine.Encrypt(offlineKeyBuffer, bufferToEncryptLocal, null);
                PCLCrypto.WinRTCrypto.CryptographicBuffer.CopyToByteArray(encryptedBuffer, out encryptBuff);
            }
            catch (System.Exception)
            {
            }

            return encryptBuff;
        }

        /// <summary>
        /// Encodes each character as one byte, zero-pads, encrypts with AES-ECB and returns
        /// uppercase hex; returns an empty string on any failure.
        /// </summary>
        public string Encrypt(string Data)
        {
            string pvwstrResult = "";
            try
            {
                PCLCrypto.SymmetricAlgorithm algNameString = PCLCrypto.SymmetricAlgorithm.AesEcb;
                // Always adds padding, up to the next multiple of 32 bytes, which also fits the
                // 16-byte AES block, e.g. 40 characters give 64 bytes, 32 give 64 and 0 give 32.
                int nLen2 = (Data.Length / 32) * 32 + 32;
                int i;
                byte[] clearBuffer = new byte[nLen2];
                for (i = 0; i < Data.Length; i++)
                {
                    // The cast keeps only the low 8 bits of each character.
                    clearBuffer[i] = (byte)Data[i];
                }
                for (i = Data.Length; i < nLen2; i++)
                {
                    clearBuffer[i] = 0;
                }
                string szKey = "YOUR-32-CHARACTER-SECRET-KEY-XXX";
                var derivedKeyBufferLocal = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szKey, System.Text.Encoding.UTF8);
                var ivBufferLocal = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);
                // If encryption fails the null buffer throws here, and the catch returns "".
                foreach (int element in encryptDataBuffer(derivedKeyBufferLocal, clearBuffer, algNameString, derivedKeyBufferLocal.Length, ivBufferLocal))
                {
                    pvwstrResult += element.ToString("X2");
                }
            }
            catch (System.Exception)
            {

            }
            return pvwstrResult;
        }

        /// <summary>
        /// Maps each character to one byte and keeps the length, so any character above 0x7F
        /// becomes '?'.
        /// </summary>
        public byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)'?';
            }
            return retval;
        }

        /// <summary>
        /// Splits a reply of ";;;"-terminated rows whose fields are separated by ":::", e.g.
        /// "1:::Smith:::Ann;;;2:::Jones:::Bob;;;" gives 2 rows of 3 fields.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            int nSemiColon = 0;
            int nStart = 0;
            int nRows = 0;
            int nCols = 1;
            // The first pass counts the rows and takes the column count from the first row only:
            // separators plus one.
            while ((nSemiColon = szResponse.IndexOf(";;;", nStart)) != -1)
            {
                string rowString = szResponse.Substring(nStart, nSemiColon - nStart);
                if (nRows == 0)
                {
                    int nColonPos = 0;
                    int nColonStart = 0;
                    while ((nColonPos = rowString.IndexOf(":::", nColonStart)) != -1)
                    {
                        nColonStart = nColonPos + 3;
                        nCols++;
                    }
                }
                nStart = nSemiColon + 3;
                nRows++;

            }
            // A reply with no ";;;" gives a zero-length array, so HandleReturn1006 adds no
            // employees.
            string[][] szRetVal = new string[nRows][];
            nSemiColon = 0;
            nStart = 0;
            nRows = 0;

            while ((nSemiColon = szResponse.IndexOf(";;;", nStart)) != -1)
            {
                string rowString = szResponse.Substring(nStart, nSemiColon - nStart);
                int nColonPos = 0;
                int nColonStart = 0;
                int nColsLocal = 0;
                string[] row = new string[nCols];
                while ((nColonPos = rowString.IndexOf(":::", nColonStart)) != -1)
                {
                    string szBit = rowString.Substring(nColonStart, nColonPos - nColonStart);
                    row[nColsLocal] = szBit;
                    nColonStart = nColonPos + 3;
                    nColsLocal++;
                }
                // The text after the last ":::" is the final field; rows with fewer fields keep
                // null in the remaining slots.
                string szBit2 = rowString.Substring(nColonStart, rowString.Length - nColonStart);
                if (nColsLocal < row.Length)
                {
                    row[nColsLocal] = szBit2;
                }
                if (nRows < szRetVal.Length)
                {
                    szRetVal[nRows] = row;
                }
                nStart = nSemiColon + 3;
                nRows++;
            }
            for (int i = 0; i < szRetVal.Length; i++)
            {
                for (int j = 0; j < szRetVal[i].Length; j++)
                {
                    System.Diagnostics.Debug.WriteLine(szRetVal[i][j]);
                }
            }
            return szRetVal;
        }

        /// <summary>
        /// Runs fire-and-forget; every path ends by calling HandleOutput, with the reply on success
        /// or "" after any exception.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend, System.Func<string, bool> HandleOutput, bool bDecrypt)
        {
            System.Net.WebResponse response = null;
            System.IO.Stream dataStream = null;
            System.IO.StreamReader reader = null;
            try
            {
                string szFullFunction = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;
                int nIndex = szFullFunction.IndexOf('?');
                string szSend = szFullFunction;
                string szIn = "";
                if (nIndex != -1)
                {
                    // The query string becomes the POST body and the method name gains
                    // "IncludeProject", e.g. "GetSQLData?TID=1006&szSQL=AB" posts
                    // "TID=1006&szSQL=AB&nProject=1" to ".../GetSQLDataIncludeProject".
                    szSend = szFullFunction.Substring(0, nIndex) + "IncludeProject";
                    szIn = szFullFunction.Substring(nIndex + 1, szFullFunction.Length - nIndex - 1) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szSend = szFullFunction + "IncludeProject";
                    szIn = "nProject=" + m_nProject.ToString();
                }
                System.Net.WebRequest request = System.Net.WebRequest.Create(szSend);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                byte[] bytes = StringToAscii(szIn);
                try
                {
                    // A WebException while writing the body does not stop the call; the response
                    // is still awaited below.
                    using (var os = await request.GetRequestStreamAsync())
                    {
                        if (bytes.Length > 0)
                        {
                            os.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (System.Net.WebException)
                {
                }

                response = await request.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                string szOut = reader.ReadToEnd();
                string szConvert = "";
                // Only the text between the first two ";;;" markers is used; without both markers
                // the payload is "".
                int nStart = szOut.IndexOf(";;;", 0);
                if (nStart != -1)
                {
                    int nEnd = szOut.IndexOf(";;;", nStart + 3);
                    if (nEnd != -1)
                    {
                        szConvert = szOut.Substring(nStart + 3, nEnd - nStart - 3);
                    }
                }
                string szSendOut = szConvert;
                if (bDecrypt)
                {
                    szSendOut = Decrypt(szConvert);
                }
                HandleOutput(szSendOut);
                dataStream?.Dispose();
                reader?.Dispose();
                response?.Dispose();
            }
            catch (System.Exception)
            {
                dataStream?.Dispose();
                reader?.Dispose();
                response?.Dispose();
                HandleOutput("");
            }
        }

        /// <summary>
        /// A reply starting with "OK" re-enables the clock buttons and confirms the save; anything
        /// else only shows an error and leaves them as they are; always returns true.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            if (szIn.Length >= 2 && szIn.Substring(0, 2) == "OK")
            {
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
                DisplayAlert("Saving", "Record has been saved", "Close");
                return true;
            }
            else
            {
                DisplayAlert("Error", "Record has not been saved", "Close");
                return true;

            }
        }

        /// <summary>
        /// Finds every loaded row whose rebuilt name equals the selected entry and opens a PIN page
        /// for it with "In", its DOC_ID and its CARERSOnlineID.
        /// </summary>
        void ClockIn_Tapped(object sender, System.EventArgs e)
        {
            string szEmployeeID = "-1";
            foreach (string[] employee in szEmployeeDetails)
            {
                if (cbEmployees.Items[cbEmployees.SelectedIndex] == employee[2] + " " + employee[1])
                {
                    // Both buttons stay off until a successful HandleClock or a reload through
                    // Refresh_Tapped.
                    btnClockIn.IsEnabled = false;
                    btnClockOut.IsEnabled = false;
                    szEmployeeID = employee[0];
                    Navigation.PushAsync(new PIN(szEmployeeID, m_szClientID, m_szUnitID, "In", m_szAppID, employee[4]));
                }
            }
        }

        /// <summary>
        /// Same lookup as ClockIn_Tapped, but opens the PIN page with "Out".
        /// </summary>
        void ClockOut_Tapped(object sender, System.EventArgs e)
        {
            string szEmployeeID = "-1";
            foreach (string[] employee in szEmployeeDetails)
            {
                if (cbEmployees.Items[cbEmployees.SelectedIndex] == employee[2] + " " + employee[1])
                {
                    btnClockIn.IsEnabled = false;
                    btnClockOut.IsEnabled = false;
                    szEmployeeID = employee[0];
                    Navigation.PushAsync(new PIN(szEmployeeID, m_szClientID, m_szUnitID, "Out", m_szAppID, employee[4]));
                }
            }
        }

        void Settings_Tapped(object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new Settings());
        }

        /// <summary>
        /// Re-runs the employee query with the current selections and disables the buttons until it
        /// returns.
        /// </summary>
        void Refresh_Tapped(object sender, System.EventArgs e)
        {
            UpdatePickers();
        }
    }
}
