/*
 * Lists the job functions returned by the server as rows, each with a name label and a switch. The
 * switch starts on for names already in MainPage.mp.selectedWorkGroups. The request is sent from
 * the constructor, and HandleReturn receives the reply and fills the list. Toggling a switch
 * updates that shared list and stores it, joined with ";;;", under the WorkGroups application
 * property.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockInByArea
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class WorkGroups : ContentPage
    {
        /// <summary>
        /// Parsed reply rows; only the first column of each row is used, as the group name.
        /// </summary>
        string[][] szAreaRows;
        static WorkGroups wg;

        public WorkGroups()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            wg = this; // Static ptr to this object, use for events

            // HandleReturn gets the reply string as its callback.
            MainPage.mp.CallServerFunctionRetry("GetJobFunctions", false, HandleReturn, true);
        }
        void Back_Tapped(System.Object sender, System.EventArgs e)  // Save
        {
            Navigation.PopAsync();
        }

        public bool HandleReturn(string szIn)
        {
            // A null reply leaves the list untouched, and the method still returns true.
            if (szIn != null)
            {
                szAreaRows = MainPage.mp.getReturnedRows(szIn);

                List<AreaDisplay> items = new System.Collections.Generic.List<AreaDisplay>();

                var cell_cc = new DataTemplate(typeof(CustomCell));

                if (szAreaRows != null)
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay ad = new AreaDisplay();
                        ad.Name = szAreaRows[i][0];
                        ad.Selected = false;

                        // With the selection {"A"} and rows A and B, A starts on and B starts off.
                        foreach (string str in MainPage.mp.selectedWorkGroups)
                        {
                            if (str == szAreaRows[i][0])
                            {
                                ad.Selected = true;
                            }
                        }

                        items.Add(ad);
                    }

                    // Source and template are set only when the reply parses to rows.
                    this.cbAreas.ItemsSource = items;
                    this.cbAreas.ItemTemplate = cell_cc;
                }
            }

            return true;
        }

        private class CustomCell : ViewCell
        {
            private Label areaText;
            private Switch selectedText;

            /// <summary>
            /// The name is added when the switch turns on and removed when it turns off. Binding a
            /// selected row turns its switch on too, which leaves the selection as it is.
            /// </summary>
            public void cbAreas_SelectionChanged(object sender, EventArgs e)
            {
                // bNotFound stays true until this cell's name is found in the shared list.
                bool bNotFound = true; bool bOn = ((ToggledEventArgs)e).Value;

                for (int i = 0; i < MainPage.mp.selectedWorkGroups.Count; i++)
                {
                    if (MainPage.mp.selectedWorkGroups[i] == areaText.Text)
                    {
                        // Only the first match is removed, because the loop stops there.
                        if (!bOn) MainPage.mp.selectedWorkGroups.RemoveAt(i);
                        bNotFound = false;
                        break;
                    }
                }

                // Adding only when the name is absent keeps the list free of duplicates when
                // binding turns on an already selected row.
                if (bNotFound && bOn)
                {
                    MainPage.mp.selectedWorkGroups.Add(areaText.Text);
                }

                // The whole selection is rewritten on every toggle: A and B give "A;;;B;;;", and
                // an empty selection gives "".
                string szAreas = "";

                foreach (string str in MainPage.mp.selectedWorkGroups)
                {
                    szAreas += str + ";;;";
                }

                Xamarin.Forms.Application.Current.Properties["WorkGroups"] = szAreas;
            }

            public CustomCell()
            {
                this.areaText = new Label();
                this.areaText.VerticalTextAlignment = TextAlignment.Center;
                this.areaText.HorizontalTextAlignment = TextAlignment.Center;
                this.areaText.SetBinding(Label.TextProperty, "Name");
                this.selectedText = new Switch();
                this.selectedText.Toggled +=
                    new EventHandler<ToggledEventArgs>(this.cbAreas_SelectionChanged);
                // The binding sets IsToggled from Selected when the cell is bound, which raises
                // Toggled for a selected group.
                this.selectedText.SetBinding(Switch.IsToggledProperty, "Selected");

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                // Row, Column; the label comes first, so it is bound before the switch.
                grid.Children.Add(this.areaText, 0, 0);
                grid.Children.Add(this.selectedText, 1, 0);
                this.View = grid;

            }
        }

        /// <summary>
        /// Binding source for one row: Name feeds the label and Selected feeds the switch.
        /// </summary>
        class AreaDisplay
        {
            public string Name { get; set; }
            public bool Selected { get; set; }
        }
    }
}
