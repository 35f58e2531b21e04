using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockInByArea
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class Areas : ContentPage
    {
        public Areas()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            // Loads the areas from the server; HandleReturn fills the list once the rows come back.
            MainPage.mp.CallServerFunctionRetry("GetAreas", false, HandleReturn, true);
        }
        void Back_Tapped(System.Object sender, System.EventArgs e)  // Save
        {
            Navigation.PopAsync();
        }

        /// <summary>
        /// Column 0 of each row is the area name, switched on when it is in selectedAreas.
        /// </summary>
        public bool HandleReturn(string szIn)
        {
            List<AreaDisplay> items = new List<AreaDisplay>();
            foreach (string[] row in MainPage.mp.getReturnedRows(szIn))
            {
                items.Add(new AreaDisplay { Name = row[0], Selected = MainPage.mp.selectedAreas.Contains(row[0]) });
            }

            this.cbAreas.ItemsSource = items;
            this.cbAreas.ItemTemplate = new DataTemplate(typeof(CustomCell));

            return true;
        }

        private class CustomCell : ViewCell
        {
            private Label areaText;
            private Switch selectedText;

            /// <summary>
            /// Adds or removes this area as its switch turns on or off. Binding a selected row turns its
            /// switch on too, which leaves the selection as it is.
            /// </summary>
            public void cbAreas_SelectionChanged(object sender, ToggledEventArgs e)
            {
                if (e.Value == MainPage.mp.selectedAreas.Contains(areaText.Text))
                {
                    return;
                }

                if (e.Value)
                {
                    MainPage.mp.selectedAreas.Add(areaText.Text);
                }
                else
                {
                    MainPage.mp.selectedAreas.Remove(areaText.Text);
                }

                // Every name gets ";;;" after it, the form that MainPage reads back.
                string szAreas = "";

                foreach (string str in MainPage.mp.selectedAreas)
                {
                    szAreas += str + ";;;";
                }

                Xamarin.Forms.Application.Current.Properties["Areas"] = szAreas;
            }

            public CustomCell()
            {
                this.areaText = new Label();
                this.areaText.VerticalTextAlignment = TextAlignment.Center;
                this.areaText.HorizontalTextAlignment = TextAlignment.Center;
                this.areaText.SetBinding(Label.TextProperty, "Name");
                this.selectedText = new Switch();
                this.selectedText.Toggled += this.cbAreas_SelectionChanged;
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

        class AreaDisplay
        {
            public string Name { get; set; }
            public bool Selected { get; set; }
        }
    }
}
