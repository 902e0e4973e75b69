/*
 * Lists saved jewelry tags in a grid and saves a new tag built from the form fields. The grid is
 * reloaded once at construction and again after each successful save. Any service error is shown
 * in a message box instead of being thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF.Views
{
    public partial class TagPrinterView : UserControl
    {
        private readonly TagPrinterService _tagService = new TagPrinterService();

        public TagPrinterView()
        {
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                TagGrid.ItemsSource = _tagService.GetAllTags();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load tags: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PrintTag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Text that does not parse leaves the weight at 0, so the tag is still saved with
                // a zero weight.
                decimal.TryParse(TxtTagGross.Text, out decimal gross);
                decimal.TryParse(TxtTagNet.Text, out decimal net);

                var tag = new JewelryTag
                {
                    ItemCode = "TG-" + DateTime.Now.ToString("yyMMddHHmmssfff"),
                    ItemName = TxtTagItem.Text,
                    HUIDCode = TxtTagHuid.Text,
                    GrossWeight = gross,
                    NetWeight = net,
                    BarcodeValue = "890123" + DateTime.Now.ToString("HHmmss"),
                    CreatedDate = DateTime.Now
                };

                _tagService.SaveTag(tag);
                // The grid is reloaded only after SaveTag returns, so it includes the new tag.
                LoadData();
                MessageBox.Show("Jewelry Tag '" + tag.ItemCode + "' Sent to Thermal Printer Engine!", "Northwind </>", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error printing tag: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
