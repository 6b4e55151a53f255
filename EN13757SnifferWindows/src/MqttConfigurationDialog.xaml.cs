/*
 * A modal dialog for MQTT settings, prefilled from HKEY_CURRENT_USER with the fallbacks localhost,
 * empty credentials and topic data. The caller reads its properties after ShowDialog returns true.
 * The parser choice is held as a combo-box index, which two switches translate to and from
 * MessageParser.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using EN13757SnifferWindows.Models;
using Microsoft.Win32;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for MqttConfigurationDialog.xaml
    /// </summary>
    public partial class MqttConfigurationDialog : Window
    {
        public string ServerAddress
        {
            get { return ServerUrlBox.Text; }
        }

        public string User
        {
            get { return UserBox.Text; }
        }

        public string Password
        {
            get { return PasswordBox.Password; }
        }

        public string Topic
        {
            get { return TopicBox.Text; }
        }

        public MessageParser MessageFormat
        {
            get { return EnumFromIndex(MessageFormatBox.SelectedIndex); }
        }

        public MqttConfigurationDialog()
        {
            InitializeComponent();
            // GetValue returns null if the key is missing and the default if only the value is
            // missing. The as string cast also yields null for a value that is not a string.
            ServerUrlBox.Text = Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MQTTServer", "localhost") as string;
            UserBox.Text = Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MQTTUser", "") as string;
            PasswordBox.Password = Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MQTTPassword", "") as string;
            TopicBox.Text = Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MQTTTopic", "data") as string;

            var s = Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MQTTParser", null) as string;
            // The name is matched ignoring case. A name that is not a MessageParser member throws
            // from the constructor.
            MessageParser parser = s is null ? MessageParser.None : Enum.Parse<MessageParser>(s, true);

            MessageFormatBox.SelectedIndex = IndexFromEnum(parser);
        }

        private static int IndexFromEnum(MessageParser parser)
        {
            switch (parser)
            {
                case MessageParser.Lansen:
                    return 0;
                case MessageParser.Lobaro:
                    return 1;
                case MessageParser.WebTech:
                    return 2;
            }

            // With no stored setting, None maps to index 0, so MessageFormat reports Lansen rather
            // than None.
            return 0;
        }

        private static MessageParser EnumFromIndex(int selectedIndex)
        {
            switch(selectedIndex)
            {
                case 0:
                    return MessageParser.Lansen;
                case 1:
                    return MessageParser.Lobaro;
                case 2:
                    return MessageParser.WebTech;
            }

            // Reached when SelectedIndex is -1 or any index other than 0, 1 or 2.
            return MessageParser.None;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // This closes the dialog, and ShowDialog returns true.
            DialogResult = true;
        }
    }
}
