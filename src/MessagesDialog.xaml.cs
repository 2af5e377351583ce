/*
 * Shows a list of messages with details for the selected one, marks messages read through
 * NotificationService, and sends new messages or replies composed in MessageDialog. The window
 * creates one HttpClient, hands it to its NotificationService and disposes it in OnClosed.
 * _messages is the list bound to the ListView: RefreshMessages replaces it with the list returned
 * by the service, while deleting removes only from the local list. The async void helpers catch
 * exceptions and show them in message boxes, except marking as read, which ignores failures.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;

namespace EvnoRex
{
    public partial class MessagesDialog : Window
    {
        /// <summary>
        /// Bound as the ListView's ItemsSource. A null argument becomes an empty list, and
        /// refreshing replaces the whole list object.
        /// </summary>
        private List<Message> _messages;
        /// <summary>
        /// Null when nothing is selected; Reply and Delete then do nothing.
        /// </summary>
        private Message _selectedMessage;
        private readonly HttpClient _httpClient;
        private readonly NotificationService _notificationService;

        public MessagesDialog(List<Message> messages)
        {
            InitializeComponent();
            _messages = messages ?? new List<Message>();
            _httpClient = new HttpClient();
            _notificationService = new NotificationService(_httpClient);
            
            // Устанавливаем источник данных
            MessagesListView.ItemsSource = _messages;
            
            // Показываем пустое состояние
            NoMessageText.Visibility = Visibility.Visible;
            MessageDetailsGrid.Visibility = Visibility.Collapsed;
        }

        private void MessagesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedMessage = MessagesListView.SelectedItem as Message;
            
            if (_selectedMessage != null)
            {
                // The details grid binds to the selected message through its DataContext.
                MessageDetailsGrid.DataContext = _selectedMessage;
                MessageDetailsGrid.Visibility = Visibility.Visible;
                NoMessageText.Visibility = Visibility.Collapsed;
                
                // Помечаем сообщение как прочитанное
                MarkMessageAsRead(_selectedMessage);
            }
            else
            {
                MessageDetailsGrid.Visibility = Visibility.Collapsed;
                NoMessageText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Started from the selection handler without being awaited. Already-read messages send no
        /// request, and ReadAt is set only when the service returns true, after which Items.Refresh
        /// redraws the rows.
        /// </summary>
        private async void MarkMessageAsRead(Message message)
        {
            if (!message.IsRead)
            {
                try
                {
                    if (await _notificationService.MarkMessageAsReadAsync(message.Id))
                    {
                        message.ReadAt = DateTime.Now;
                        
                        // Обновляем визуальное представление
                        MessagesListView.Items.Refresh();
                    }
                }
                catch (Exception)
                {
                    // Игнорируем ошибки при отметке как прочитанное
                }
            }
        }

        private void NewMessage_Click(object sender, RoutedEventArgs e)
        {
            var messageDialog = new MessageDialog();
            // Only a true result sends; cancelling or closing the composer sends nothing.
            var result = messageDialog.ShowDialog();
            
            if (result == true)
            {
                // Отправляем сообщение
                SendNewMessage(messageDialog.Subject, messageDialog.Content, messageDialog.MessageType);
            }
        }

        /// <summary>
        /// On success the list is reloaded from the service. A false result or an exception shows
        /// an error box and leaves the list as it is.
        /// </summary>
        private async void SendNewMessage(string subject, string content, string messageType)
        {
            try
            {
                var success = await _notificationService.SendMessageAsync(subject, content, messageType);
                if (success)
                {
                    MessageBox.Show("Повідомлення відправлено успішно!", "Успіх", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Обновляем список сообщений
                    RefreshMessages();
                }
                else
                {
                    MessageBox.Show("Не вдалося відправити повідомлення", "Помилка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Reply_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMessage != null)
            {
                var messageDialog = new MessageDialog();
                // The prefix is added every time, so replying to "Re: X" gives "Re: Re: X". The
                // original text is quoted below two blank lines.
                messageDialog.Subject = $"Re: {_selectedMessage.Subject}";
                messageDialog.Content = $"\n\n--- Оригінальне повідомлення ---\n{_selectedMessage.Content}";
                
                var result = messageDialog.ShowDialog();
                if (result == true)
                {
                    SendNewMessage(messageDialog.Subject, messageDialog.Content, messageDialog.MessageType);
                }
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMessage != null)
            {
                var result = MessageBox.Show("Ви впевнені, що хочете видалити це повідомлення?", "Підтвердження видалення", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Removes the message from the local list only; no service call is made
                        // here.
                        _messages.Remove(_selectedMessage);
                        MessagesListView.Items.Refresh();
                        MessageDetailsGrid.Visibility = Visibility.Collapsed;
                        NoMessageText.Visibility = Visibility.Visible;
                        MessageBox.Show("Повідомлення видалено", "Успіх", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка удаления: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshMessages();
        }

        /// <summary>
        /// Replaces both _messages and ItemsSource with the fetched list, and a null response shows
        /// an empty list. On an exception the old list stays and an error box is shown.
        /// </summary>
        private async void RefreshMessages()
        {
            try
            {
                var messages = await _notificationService.GetMessagesAsync();
                _messages = messages ?? new List<Message>();
                MessagesListView.ItemsSource = _messages;
                MessagesListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка обновления: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing through this button always reports true.
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The client was created in this window's constructor for its NotificationService, so
            // it is released together with the window.
            _httpClient?.Dispose();
        }
    }
}
