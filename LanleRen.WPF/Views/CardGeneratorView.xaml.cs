/*
 * Shows the saved guarantee cards in a grid and, on the print click, builds a new card from the
 * form fields, saves it through the card service and reloads the grid. Any failure, whether
 * loading or saving, is shown in a message box instead of being thrown.
 */
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LanleRen.WPF.Views
{
    public partial class CardGeneratorView : UserControl
    {
        private readonly CardService _cardService = new CardService();

        public CardGeneratorView()
        {
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            // Replaces the grid's source with a fresh list from the service on each call, so it
            // serves both the first load and the refresh after a save.
            try { CardGrid.ItemsSource = _cardService.GetAllCards(); } catch (Exception ex) { MessageBox.Show("Could not load cards: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void PrintCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The parse result is not checked, so text that is not a number leaves netWt at 0
                // and the card is saved with zero weight.
                decimal.TryParse(TxtCardWeight.Text, out decimal netWt);
                // The card number is "CARD-" plus the current time down to the millisecond, so two
                // clicks within the same millisecond would produce the same number.
                var card = new CustomerCard {
                    CardNumber = "CARD-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff"),
                    CustomerName = TxtCardCustomer.Text,
                    ItemDetails = TxtCardItem.Text,
                    HUIDCode = TxtCardHuid.Text,
                    NetWeight = netWt,
                    PurityGrade = "22K (91.6%)",
                    PurchaseDate = DateTime.Now
                };
                _cardService.SaveCard(card);
                // Reloading after the save is what makes the new card appear in the grid.
                LoadData();
                MessageBox.Show($"Guarantee Card {card.CardNumber} Sent to PVC Card Printer!", "Melnoro </>", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Error printing PVC Card: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
