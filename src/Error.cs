/*
 * Shows error messages as modal message boxes with an OK button and an error icon; the overloads
 * differ only in how the title and text are built.
 */
using System;
using System.Windows;

namespace GC.DAQ
{
    class Error
    {

        public static void show(string description)
        {
            MessageBox.Show(description, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void show(string description, int number)
        {
            // With number 3, the title reads "Error 3" and the text begins "Error 3: " before the
            // description.
            MessageBox.Show("Error " + number + ": "  + description, "Error " + number, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void show(string description, string title)
        {
            MessageBox.Show(description, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

    }
}
