/*
 * Lets the user choose the serial port and device address, and stores them through Registry. The
 * constructor lists the present ports plus DEBUG and loads the stored settings. It replaces
 * invalid settings with defaults after showing an error box. The address is shown offset by 15, so
 * device address 16 appears as 1. OK saves only settings that pass both checks; Cancel closes
 * without saving.
 */
using System;
using System.Windows;
using System.IO.Ports;
using System.Globalization;

namespace GC.DAQ
{
    /// <summary>
    /// Interaction logic for WindowSettings.xaml
    /// </summary>
    public partial class WindowSettings : Window
    {
        public int Address2;

        public WindowSettings()
        {
            InitializeComponent();
            string[] ports = SerialPort.GetPortNames();
            foreach (string s in ports)
            {
                serialPorts.Items.Add(s);
            }
            serialPorts.Items.Add("DEBUG");
            Registry.readSettings();
            if (!Registry.checkCurrentPort())
            {
                Error.show("The Serial port stored is no longer valid.  Please check that the port is still present or pick the new port from the list.");
                // This default is only held in memory; nothing reaches the registry until OK
                // succeeds.
                Registry.port = "COM1";
            }
            
            if (!Registry.checkCurrentAddress())
            {
                Error.show("The address entered is not valid.  Please check the address and try again.");
                Registry.address = 16;
            }
            serialPorts.SelectedItem = Registry.port;
            // For example, stored address 16 displays as 1 and 143 displays as 128.
            textAddress.Text = (Registry.address - 15).ToString(CultureInfo.InvariantCulture);
        }

        void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Registry.port = serialPorts.SelectedItem.ToString();
                // An entry of 1 becomes address 16 and 128 becomes 143. Non-numeric text or no
                // selected port throws into the catch below.
                Registry.address = (byte)(byte.Parse(textAddress.Text) + 15);
                // The & evaluates both checks. The window saves and closes only when both pass;
                // otherwise it stays open for correction.
                if (Registry.checkCurrentAddress() & Registry.checkCurrentPort())
                {
                    Registry.writeSettings();
                    this.Close();
                }
                else
                {
                    Error.show("Please make sure the serial port is valid and that the address is a valid number and try again.");
                }
            }
            catch
            {
                Error.show("Please make sure the serial port is valid and that the address is a valid number and try again.");
            }
        }

    }
}
