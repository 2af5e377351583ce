/*
 * A modal window that collects a message subject, a body and a category tag; callers read Subject,
 * Content and MessageType after it closes. Choosing a category fills in a preset subject only
 * while the subject box is blank, so it never overwrites typed text. Send closes the window with
 * DialogResult true only when both the subject and the body contain non-whitespace text. Cancel
 * closes it with DialogResult false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvnoRex
{
    /// <summary>
    /// Логика взаимодействия для MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Reads and writes the text box directly, with no separate backing field, so setting it
        /// before the window is shown prefills the box.
        /// </summary>
        public string Subject
        {
            get => SubjectTextBox.Text;
            set => SubjectTextBox.Text = value;
        }
        
        public string Content
        {
            get => ContentTextBox.Text;
            set => ContentTextBox.Text = value;
        }
        
        /// <summary>
        /// Returns the Tag of the selected ComboBoxItem as a string. It falls back to "other" when
        /// nothing is selected, the item is not a ComboBoxItem, or the item has no Tag.
        /// </summary>
        public string MessageType
        {
            get
            {
                var selectedItem = MessageTypeComboBox.SelectedItem as ComboBoxItem;
                return selectedItem?.Tag?.ToString() ?? "other";
            }
        }
        
        public MessageDialog()
        {
            // This must run before anything touches the named controls, because they are created
            // when the XAML loads.
            InitializeComponent();
            SubjectTextBox.Focus();
            
            // По умолчанию выбираем "Другое"
            MessageTypeComboBox.SelectedIndex = 0;
        }
        
        /// <summary>
        /// Tags outside the four cases, such as "other", leave the subject as it is. Because each
        /// preset applies only to a blank subject, the first preset sticks. Choosing "technical"
        /// and then "bug" keeps the technical subject, because by the second change the box is no
        /// longer blank.
        /// </summary>
        private void MessageTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Предзаполняем тему в зависимости от типа сообщения
            var selectedItem = MessageTypeComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                string messageType = selectedItem.Tag?.ToString();
                switch (messageType)
                {
                    case "technical":
                        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
                            SubjectTextBox.Text = "Техническая поддержка";
                        break;
                    case "bug":
                        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
                            SubjectTextBox.Text = "Повідомлення про помилку";
                        break;
                    case "feature":
                        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
                            SubjectTextBox.Text = "Запит нової функції";
                        break;
                    case "general":
                        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
                            SubjectTextBox.Text = "Загальне питання";
                        break;
                }
            }
        }
        
        private void SubjectTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        
        /// <summary>
        /// Checks the subject first and then the body. On the first empty field it warns, moves
        /// focus there and returns, so the window stays open for correction.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем заполнение обязательных полей
            if (string.IsNullOrWhiteSpace(SubjectTextBox.Text.Trim()))
            {
                MessageBox.Show("Пожалуйста, введите тему сообщения.", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SubjectTextBox.Focus();
                return;
            }
            
            if (string.IsNullOrWhiteSpace(ContentTextBox.Text.Trim()))
            {
                MessageBox.Show("Пожалуйста, введите текст сообщения.", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ContentTextBox.Focus();
                return;
            }
            
            // Setting DialogResult to true is how the caller tells Send apart from Cancel or
            // closing the window.
            DialogResult = true;
            Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
