/*
 * Runs the main window of a temperature data acquisition tool. It connects to a device over a
 * serial port, polls the current and set temperatures, shows them in Celsius or Fahrenheit, plots
 * them and appends readings to a CSV file. Connect starts a one-second status timer whose
 * UpdateStatus callback caches both readings, and StartLogging starts a second timer whose
 * LoggingEvent uses the cached current temperature for a graph point and a CSV line. Both timers
 * fire off the UI thread, so UI changes on their paths go through SynchronizedInvoke or the
 * dispatcher. A device read failure ends in ConnectionLost, which stops polling, closes the port
 * and stops logging. Saved CSV files can be read back into the graph, and application log files
 * can be zipped and saved.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Timers;
using log4net;
using ZedGraph;
using System.Drawing;
using Microsoft.Win32;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace GC.DAQ
{
   public partial class WindowMain : Window
   {
      /// <summary>
      /// Set by Connect and cleared by Disconnect and ConnectionLost; ConnectionLost returns early
      /// while it is false, so a failure seen by both timers is reported once.
      /// </summary>
      private bool isConnected;
      private bool isLogging;
      /// <summary>
      /// True only between a successful OpenFileForWriting and CloseFileForWriting; LoggingEvent
      /// writes a CSV line only while it is set.
      /// </summary>
      private bool isFileOpenWrite;
      /// <summary>
      /// While the set temperature box has focus, UpdateStatus leaves its text alone so the next
      /// poll does not overwrite what the user is typing.
      /// </summary>
      private bool isSetTempFocused;
      /// <summary>
      /// Both temperatures are cached by UpdateStatus in Celsius, and the display converts them
      /// with ToFarenheit when needed; LoggingEvent and WriteCSVLine read the cache instead of
      /// querying the device.
      /// </summary>
      private float setPointTemperature;
      private float currentTemperature;
      /// <summary>
      /// Left end of the set temperature line, fixed when StartLogging runs.
      /// </summary>
      private XDate gStartTime;

      private Timer loggingTimer;
      private Timer statusTimer;
      private FileStream fileWriterStream;
      private FileStream fileReaderStream;
      private StreamWriter fileWriter;
      private StreamReader fileReader;
      /// <summary>
      /// Holds at most 1,000,000 temperature points; once full, each new point drops the oldest, so
      /// at one point per second it spans about 11.5 days.
      /// </summary>
      private readonly RollingPointPairList dataPoints = new RollingPointPairList(1000000, true);
      /// <summary>
      /// Capacity of two: each UpdateSetPointGraph call adds a pair, which replaces the previous
      /// pair and leaves a single horizontal line from gStartTime to now.
      /// </summary>
      private readonly RollingPointPairList setPoint = new RollingPointPairList(2, true);
      private bool isGraphEnabled = true;
      private bool isCelsius = true;
      /// <summary>
      /// setPointX[1] and both setPointY entries are written on each graphing tick of UpdateStatus.
      /// </summary>
      private readonly double[] setPointX = new double[2];
      private readonly double[] setPointY = new double[2];

      /* Button disable cycle locker */
      private bool StatusLock = false;

      /// <summary>
      /// The logger is configured before InitializeComponent so its messages are captured, and
      /// SetupGraph needs the graph control that InitializeComponent creates.
      /// </summary>
      public WindowMain()
      {
         //  Setup the logger
         log4net.Config.XmlConfigurator.Configure();
         Log.Debug("Initializing Component");
         this.InitializeComponent();
         Log.Debug("Sucessfully Initialized");

         // Setup the graph
         SetupGraph();

         //  Read the settings from the registry
         Registry.readSettings();
         Log.Debug("Main window constructed");
      }

      /// <summary>
      /// Logger named after the declaring type, found through reflection so the line needs no class
      /// name.
      /// </summary>
      private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      // Menu Items
      // File
      private void MenuFileExitClick(object sender, RoutedEventArgs e)
      {
         // Disconnecting first closes the port and, through StopLogging, closes any open log file
         // before the window goes away.
         if (isConnected)
         {
            ButtonDisconnectClick(sender, e);
         }
         Close();
      }

      //  Help
      private void MenuHelpAboutClick(object sender, RoutedEventArgs e)
      {
         // The version comes from the entry assembly's metadata, so it follows the built
         // executable.
         MessageBox.Show(
             "Digi-Sense Data Acquisition Utility."
             + "\nv"
             + Assembly.GetEntryAssembly().GetName().Version
             + "\nCopyright 2015, Northwind Instruments, LLC.", "About", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }

      // Buttons
      private void ButtonConnectClick(object sender, RoutedEventArgs e)
      {
         // Try to connect
         Connect();
      }

      /// <summary>
      /// Show opens the settings window without blocking, so both windows stay usable.
      /// </summary>
      private void ButtonSerialSettingsClick(object sender, RoutedEventArgs e)
      {
         // Open serial settings window
         Window currentWindow = new WindowSettings();
         currentWindow.Show();
      }

      private void ButtonDisconnectClick(object sender, RoutedEventArgs e)
      {
         // Disconnect from device
         Disconnect();
      }

      private void ButtonStartLoggingClick(object sender, RoutedEventArgs e)
      {
         // Start logging button click
         StartLogging();
      }

      private void ButtonStopLoggingClick(object sender, RoutedEventArgs e)
      {
         // Stop logging without disconnecting
         StopLogging();
      }

      /// <summary>
      /// IsChecked is a nullable bool, so an indeterminate state counts as unchecked.
      /// </summary>
      private void CheckGraphEnableClick(object sender, RoutedEventArgs e)
      {
         // enable and disable graphing
         isGraphEnabled = checkEnableGraph.IsChecked == true;
      }

      private void ButtonReadFileClick(object sender, RoutedEventArgs e)
      {
         // Returns false when the path in the text box cannot be opened, whether it is empty,
         // missing or locked.
         if (OpenFileForReading())
         {
            Log.Debug("File open, Clearing graph and adding points");
            // Clear out previous points
            dataPoints.Clear();

            // The graph was cleared first, so the file's points replace earlier data instead of
            // being mixed with it.
            ReadCSVFile();
            CloseFileForReading();
            // AxisChange rescales the axes to the new data, and Invalidate then redraws the
            // control.
            graph.AxisChange();
            graph.Invalidate();
         }
         else
         {
            Error.show("No filename was entered.  A filename must be specified to read data.");
         }
      }

      private void ButtonBrowseClick(object sender, RoutedEventArgs e)
      {
         // A save dialog picks the path for both reading and logging; a file that does not yet
         // exist can be chosen and is created when logging starts.
         SaveFileDialog saveFileDialog = new SaveFileDialog();
         saveFileDialog.Filter = "CSV Files (*.csv)|*.csv";
         saveFileDialog.Title = "Select File to Read/Write";
         saveFileDialog.ShowDialog();

         try
         {
            // A cancelled dialog leaves FileName empty, so the current path stays as it was.
            if (saveFileDialog.FileName == string.Empty)
            {
               return;
            }
            textLoggingFile.Text = saveFileDialog.FileName;
         }
         catch
         {
            Error.show("Error selecting file.  Please try again.");
         }
      }

      private void ButtonClearGraphClick(object sender, RoutedEventArgs e)
      {
         dataPoints.Clear();
         graph.AxisChange();
         graph.Invalidate();
      }

      /// <summary>
      /// Timer callback that polls the device, updates the live labels and, when graphing, the set
      /// point arrays. It runs on a thread pool thread.
      /// </summary>
      private void UpdateStatus(object source, ElapsedEventArgs e)
      {
         // Update the status display variables.
         if (StatusLock)
         {
            // A previous tick is still running: its device calls and 600 ms of sleeps can outlast
            // the 1000 ms interval, and the timer would otherwise start this callback again in
            // parallel.
            return;
         }
         StatusLock = true;

         // With controlMode fixed at 1, the checks below enable the three set point buttons on
         // every tick.
         int controlMode = 1;

         Log.Debug("Getting current temperature and set temperature");
         try
         {
            // Only an ArgumentNullException from these reads is treated as a lost connection.
            currentTemperature = gcmsg.GetTemperature(Registry.port, Registry.address);
            // Pauses between queries give the device time between requests on the shared port.
            System.Threading.Thread.Sleep(200);
            setPointTemperature = gcmsg.GetUnitSetTemperature(Registry.port, Registry.address);
            System.Threading.Thread.Sleep(200);
            System.Threading.Thread.Sleep(200);
         }
         catch (ArgumentNullException)
         {
            Log.Error("Error reading from device");
            ConnectionLost();
            // The lock is released on every return path, or polling would stop for good.
            StatusLock = false; //unlock control
            return;
         }
         // Lock control mode
         btnSetTemperature.SynchronizedInvoke(() => btnSetTemperature.IsEnabled = controlMode < 2);
         btnUpTemperature.SynchronizedInvoke(() => btnUpTemperature.IsEnabled = controlMode < 2);
         btnDownTemperature.SynchronizedInvoke(() => btnDownTemperature.IsEnabled = controlMode < 2);

         // Update the displayed values
         if (!isCelsius)
         {
            Log.Debug("Updating Farenheit UI");
            // The ".0" format gives one decimal, e.g. 23.456 shows as "23.5"; with no digit
            // placeholder before the point, 0.4 shows as ".4".
            lblCurrentTemp.SynchronizedInvoke(() => lblCurrentTemp.Content = (gcmsg.ToFarenheit(currentTemperature)).ToString(".0"));

            // Code section to let users type in new set point.
            if (!isSetTempFocused)
            {
               lblSetTemp.SynchronizedInvoke(() => lblSetTemp.Text = gcmsg.ToFarenheit(setPointTemperature).ToString(".0"));
            }
         }
         else
         {
            Log.Debug("Updating Celcius UI");
            lblCurrentTemp.SynchronizedInvoke(() => lblCurrentTemp.Content = currentTemperature.ToString(".0"));

            // Code section to let users type in new set point.
            if (!isSetTempFocused)
            {
               lblSetTemp.SynchronizedInvoke(() => lblSetTemp.Text = setPointTemperature.ToString(".0"));
            }

         }

         // Prepare for next run - only update the graph at the speed of the timer interval
         if (!isGraphEnabled)
         {
            // With graphing off, the set point arrays are not updated.
            StatusLock = false; //unlock control
            return;
         }

         // Update Temperature Set Point on the graph
         Log.Debug("Updating set points on graph");
         // Stamps the right end of the set point line with the current time.
         setPointX[1] = new XDate(DateTime.Now);
         setPointY[0] = setPointY[1] = setPointTemperature;

         StatusLock = false;
      }

      private void ConnectionLost()
      {
         // Both timers and the set point handler can call this; the flag check makes later calls
         // do nothing after the first.
         if (!isConnected)
         {
            Log.Debug("Already disconnected");
            return;
         }

         // Kill timers
         Log.Debug("Stopping live update timer");
         // The timer is stopped but kept; Disconnect is what clears the reference.
         statusTimer.Stop();

         // UI Buttons
         Log.Debug("Updating UI");
         // This can run on a timer thread, so controls are changed through SynchronizedInvoke.
         btnDisconnect.SynchronizedInvoke(() => btnDisconnect.IsEnabled = false);
         btnConnect.SynchronizedInvoke(() => btnConnect.IsEnabled = true);

         // Update connection status
         gcmsg.Close(Registry.port);
         lblConnectionStatus.SynchronizedInvoke(() => lblConnectionStatus.Content = "Not connected");
         SetDisplayStatus("Not connected");
         isConnected = false;

         // If device managed to disconnect while we are logging, stop logging
         if (isLogging)
         {
            Log.Debug("Currently logging, stopping logging");
            // Stops the logging timer and closes any open log file so no write is tried on a dead
            // connection.
            StopLogging();
         }

         // UI control clear
         Log.Debug("Updating remainder of UI");
         lblSetTemp.SynchronizedInvoke(() => lblSetTemp.Text = "    ");
         lblCurrentTemp.SynchronizedInvoke(() => lblCurrentTemp.Content = "    ");
         // Shown on whichever thread called this.
         MessageBox.Show("Unable to access device. Please check the connection.");
      }

      /// <summary>
      /// Logging timer callback: adds a graph point and a CSV line per tick. It uses the
      /// temperature UpdateStatus cached, so a value can be up to one status period old.
      /// </summary>
      private void LoggingEvent(object source, ElapsedEventArgs e)
      {
         // Check if graphing is enabled, if so, write point to graph and redraw the graph
         if (isGraphEnabled)
         {
            Log.Debug("Adding data point to graph");
            // Get the current temperature
            try
            {
               // Converted for the graph only; the file always gets the Celsius value.
               double currentTemperatureInAppropriateUnits = isCelsius ? currentTemperature : gcmsg.ToFarenheit(currentTemperature);

               XDate timeNow = new XDate(DateTime.Now);
               dataPoints.Add(timeNow, currentTemperatureInAppropriateUnits);
            }
            catch (ArgumentNullException)
            {
               Log.Error("Error reading current temperature");
               ConnectionLost();
               CloseFileForReading();
               return;
            }

            // Update the graph
            Log.Debug("Updating graph");
            // Queries the device for the set point on each tick to redraw its line.
            this.UpdateSetPointGraph();
            graph.AxisChange();
            graph.Invalidate();
         }

         // If a file is open, write new line to file
         if (isFileOpenWrite)
         {
            Log.Debug("Currently Logging, appending line to log file");
            // Writes through the writer opened by OpenFileForWriting.
            WriteCSVLine(fileWriter);
         }

         // Shouldn't get here if there is an error with the logging interval,
         // This event is the only process that writes to the file or the graph.
         if (!isGraphEnabled & !isFileOpenWrite)
         {
            // Reached when neither output is active, for example when the file failed to open and
            // graphing was then unchecked; the timer stops itself.
            Log.Error("Nothing to log, stopping logging");
            // StopLogging touches UI controls, so it runs through SynchronizedInvoke from this
            // timer thread.
            buttonStopLogging.SynchronizedInvoke(StopLogging);
            Error.show("Nothing to log or graph.  Logging will be stopped.");
         }
      }

      /// <summary>
      /// Called on unit switches and on connect. It clears both curves because stored points are in
      /// the old units and would jump when mixed with new ones.
      /// </summary>
      private void UpdateDisplayUnits()
      {
         Log.Debug("Updating UI");

         // Clear the graph to prevent negatives and missing data
         if (graph != null)
         {
            // Skipped while graph is null.
            Log.Debug("Clearing Graph");
            setPoint.Clear();
            dataPoints.Clear();
            graph.AxisChange();
            graph.Invalidate();
         }

         // Update the UI labels
         Log.Debug("Updating display units");
         if (isCelsius)
         {
            lblCurrentTempUnits.Content = "ºC";
            lblSetTempUnits.Content = "ºC";
         }
         else
         {
            lblCurrentTempUnits.Content = "ºF";
            lblSetTempUnits.Content = "ºF";
         }
      }

      private void SetDisplayStatus(string newStatus)
      {
         // BeginInvoke queues the change on the control's dispatcher and returns without waiting,
         // so any thread can call this.
         textStatus.Dispatcher.BeginInvoke(
             DispatcherPriority.Normal, new DispatcherOperationCallback(
                 delegate
                 {
                    textStatus.Text = newStatus;
                    return null;
                 }), null);
      }

      /// <summary>
      /// Each line is parsed separately; too few columns or an unparsable date or number raises an
      /// exception that is caught below.
      /// </summary>
      private void ReadCSVFile()
      {
         // Opens a log file and loads the data into the graph
         Log.Debug("Reading from log file");
         string[] splitLine;
         // The whole file is read into memory by path in one call.
         string[] allLines = File.ReadAllLines(textLoggingFile.Text);
         for (int i = 0; i < allLines.Length; i++)
         {
            splitLine = allLines[i].Split(',');
            try
            {
               // Each line is expected as date, time and temperature. The first two columns are
               // joined and parsed as one DateTime, and the third is read as Celsius, with a
               // decimal point, then converted when the display is in Fahrenheit.
               dataPoints.Add(
                   new XDate(DateTime.Parse(
                       splitLine[0] + " " + splitLine[1])),
                   isCelsius ? double.Parse(splitLine[2], CultureInfo.InvariantCulture) : gcmsg.ToFarenheit((float)double.Parse(splitLine[2], CultureInfo.InvariantCulture)));
            }
            catch (Exception)
            {
               Log.Error("Error reading from log file");
               // Yes skips only the bad line; No stops and keeps the points already added.
               if (MessageBox.Show("Error reading file. Continue reading? ", "Error", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.OK) == MessageBoxResult.No)
               {
                  break;
               }
            }
         }
      }

      private void WriteCSVLine(StreamWriter writer)
      {
         // Date, time and the last polled temperature in ºC, as ReadCSVFile reads them back. The
         // temperature takes a decimal point, so a decimal comma cannot split it into two columns.
         DateTime now = DateTime.Now;
         // The date and time use the current culture's formats, and DateTime.Parse in ReadCSVFile
         // reads them with the same culture.
         writer.WriteLine(now.ToShortDateString() + "," + now.ToLongTimeString() + "," + currentTemperature.ToString(CultureInfo.InvariantCulture));
      }

      /// <summary>
      /// Append creates a missing file and adds to an existing one. On failure the flag stays
      /// false, so logging goes on as graph only.
      /// </summary>
      private void OpenFileForWriting()
      {
         try
         {
            fileWriterStream = new FileStream(textLoggingFile.Text, FileMode.Append, FileAccess.Write);
            fileWriter = new StreamWriter(fileWriterStream);
            isFileOpenWrite = true;
         }
         catch
         {
            Log.Error("Error opening file for writing");
         }
      }

      /// <summary>
      /// The flag is cleared only when both closes succeed.
      /// </summary>
      private void CloseFileForWriting()
      {
         try
         {
            fileWriter.Close();
            fileWriterStream.Close();
            isFileOpenWrite = false;
         }
         catch
         {
            Log.Error("Error closing file");
         }
      }

      /// <summary>
      /// Failures, such as streams never opened, are only logged.
      /// </summary>
      private void CloseFileForReading()
      {
         try
         {
            fileReader.Close();
            fileReaderStream.Close();
         }
         catch
         {
            Log.Error("Error closing file");
         }
      }

      /// <summary>
      /// On success the reader fields stay open until CloseFileForReading.
      /// </summary>
      private bool OpenFileForReading()
      {
         // File exists, open for reading
         Log.Debug("Opening file " + textLoggingFile.Text);
         try
         {
            fileReaderStream = new FileStream(textLoggingFile.Text, FileMode.Open, FileAccess.Read);
            fileReader = new StreamReader(fileReaderStream);
            return true;
         }
         catch
         {
            Log.Error("Unable to open file " + textLoggingFile.Text);
            return false;
         }
      }

      /// <summary>
      /// Sets up the chart once at startup; only the temperature curve is added here, and the set
      /// temperature curve is added in StartLogging.
      /// </summary>
      private void SetupGraph()
      {
         // Hide axis titles for a cleaner look
         Log.Debug("Setting up graph");
         graph.GraphPane.XAxis.Title.IsVisible = false;
         graph.GraphPane.YAxis.Title.IsVisible = false;
         // Rotates the value labels on the vertical axis.
         graph.GraphPane.YAxis.Scale.FontSpec.Angle = 90;
         graph.GraphPane.Title.IsVisible = false;
         graph.GraphPane.Legend.IsVisible = false;
         // A date axis reads the XDate values added to the lists as dates and times.
         graph.GraphPane.XAxis.Type =
             AxisType.Date;

         // Add the temperature curve
         graph.GraphPane.AddCurve(
              "Temperature", dataPoints, Color.Black, SymbolType.None);
      }

      /// <summary>
      /// Can run from ConnectionLost or LoggingEvent on a timer thread, so controls are re-enabled
      /// through SynchronizedInvoke.
      /// </summary>
      private void StopLogging()
      {
         // Stop the timers
         Log.Debug("Stopping data logging");
         isLogging = false;
         buttonReadFile.SynchronizedInvoke(() => buttonReadFile.IsEnabled = true);
         buttonStartLogging.SynchronizedInvoke(() => buttonStartLogging.IsEnabled = true);
         buttonStopLogging.SynchronizedInvoke(() => buttonStopLogging.IsEnabled = false);
         chkCelsius.SynchronizedInvoke(() => chkCelsius.IsEnabled = true);
         chkFarenheit.SynchronizedInvoke(() => chkFarenheit.IsEnabled = true);
         textLoggingInterval.SynchronizedInvoke(() => textLoggingInterval.IsEnabled = true);
         textLoggingFile.SynchronizedInvoke(() => textLoggingFile.IsEnabled = true);
         Log.Debug("UI Updated, Stopping log Timer");
         // loggingTimer is null until the first StartLogging.
         if (loggingTimer != null)
         {
            loggingTimer.Stop();
         }
         Log.Debug("Log update timer stopped");

         // Closes the log file so buffered lines are written out.
         if (isFileOpenWrite)
         {
            Log.Debug("File is open for logging, Closing.");
            CloseFileForWriting();
            Log.Debug("File Closed");
         }

         // Update the status
         Log.Debug("Updating Status");
         SetDisplayStatus("Connected to device");
      }

      private void StartLogging()
      {
         // Nothing to do, don't log.
         if (!isGraphEnabled & textLoggingFile.Text == string.Empty)
         {
            // Checks the path text, not whether the file can be opened; an unopenable path is
            // found later in OpenFileForWriting.
            Log.Error("Nothing to log or graph.  Logging will be stopped.");
            Error.show("Nothing to log or graph.  Logging will be stopped.");
            return;
         }

         // Sanity check
         if (!isConnected)
         {
            // Tries to connect so the thermocouple check below has an open port.
            Log.Debug("Device disconnected, attempting to connect");
            Connect();
         }

         // Logging starts only when the device reports a thermocouple present.
         if (gcmsg.ThermocouplePresent(Registry.port, Registry.address))
         {
            // Set up the logging timer item
            Log.Debug("Setting loginterval");
            int loggingInterval = 0;
            if (textLoggingInterval.Text != string.Empty)
            {
               // set interval to value in textbox
               loggingInterval = (int)(float.Parse(textLoggingInterval.Text) * 1000);
            }
            // An empty box leaves 0, and "0.5" gives 500; both are rejected.
            if (loggingInterval < 1000)
            {
               Log.Error("Interval of less than 1 second selected");
               Error.show("Please set an interval of 1 second or greater.");
               return;
            }

            // Update UI
            Log.Debug("Updating UI for logging");
            isLogging = true;

            // This runs from a button click on the UI thread, so controls are set directly.
            buttonReadFile.IsEnabled = false;
            buttonStartLogging.IsEnabled = false;
            buttonStopLogging.IsEnabled = true;
            chkCelsius.IsEnabled = false;
            chkFarenheit.IsEnabled = false;
            textLoggingInterval.IsEnabled = false;
            textLoggingFile.IsEnabled = false;

            if (textLoggingFile.Text != string.Empty)
            {
               Log.Debug("Attempting to open file for logging, " + textLoggingFile.Text);
               OpenFileForWriting();
            }

            Log.Debug("Setting Status");
            // The status text shows whether the file actually opened.
            SetDisplayStatus(isFileOpenWrite ? "Logging temperature..." : "Logging disabled, graphing only...");

            // Set up the timer event
            Log.Debug("Setting up logging timer");
            // A new timer per start; its Elapsed handler runs on a thread pool thread.
            loggingTimer = new Timer();
            loggingTimer.Elapsed += LoggingEvent;
            loggingTimer.Interval = loggingInterval;
            loggingTimer.Start();

            // Start the set point curve at the current time.
            Log.Debug("Updating graph");
            // The set point line starts here and is stretched to the current time on each tick.
            gStartTime = new XDate(DateTime.Now);
            UpdateSetPointGraph();
            graph.GraphPane.AddCurve("Set temperature", setPoint, Color.Red, SymbolType.None);

         }
         else
         {
            Log.Error("Thermocouple error");
            Error.show("Thermocouple error.  Please check that a thermocouple is connected and functional, and that the correct thermocouple type is set.");
         }
      }

      private void Connect()
      {
         SetDisplayStatus("Connecting...");

         Log.Debug("Initializing port " + Registry.port);
         // A port setting of "DEBUG" initializes with a DebugSerialPort instead of the named port.
         int result = Registry.port == "DEBUG" ? gcmsg.Initialize(new DebugSerialPort()) : gcmsg.Initialize(Registry.port);
         // A result other than zero means the port could not be opened.
         if (result != 0)
         {
            Log.Error("Error connectingto device");
            Error.show("Error connecting to device.  Check connections and settings and try again.");
            SetDisplayStatus("Not connected");
            return;
         }

         // Update UI
         Log.Debug("Updating UI");
         btnDisconnect.IsEnabled = true;
         btnConnect.IsEnabled = false;
         lblConnectionStatus.Content = "Connected";
         SetDisplayStatus("Connected to device");
         isConnected = true;

         // Set up Timer.
         UpdateDisplayUnits();

         Log.Debug("Setting up the live Update timer");
         // Polling starts only after isConnected is true, since ConnectionLost ignores failures
         // while it is false.
         statusTimer = new Timer();
         statusTimer.Elapsed += UpdateStatus;
         // One poll per second, the rate for the live labels.
         statusTimer.Interval = 1000;
         statusTimer.Start();
      }

      /// <summary>
      /// Runs from a click or from Exit on the UI thread.
      /// </summary>
      private void Disconnect()
      {
         SetDisplayStatus("Disconnecting...");

         Log.Debug("Closing COM port");
         // The port is closed before logging and polling are stopped.
         gcmsg.Close(Registry.port);

         // Update UI
         Log.Debug("Updating UI");
         btnDisconnect.IsEnabled = false;
         btnConnect.IsEnabled = true;
         lblConnectionStatus.Content = "Not connected";
         SetDisplayStatus("Not connected");
         isConnected = false;

         // If connection is lost while we are still logging, stop logging
         if (isLogging)
         {
            Log.Debug("Currently Logging, Stopping");
            StopLogging();
         }

         // Remove timer
         Log.Debug("Stopping live update timer");
         if (statusTimer != null)
         {
            statusTimer.Stop();
            // Cleared so the next Connect builds a new timer.
            statusTimer = null;
         }

         // UI control clear
         Log.Debug("Clearing live update labels");
         // Blank labels show there is no live reading.
         lblSetTemp.Text = "    ";
         lblCurrentTemp.Content = "    ";
      }

      private void ButtonSetUpClick(object sender, RoutedEventArgs e)
      {
         if (isConnected)
         {
            // Raise Temperature Set Point 1 degree
            Log.Debug("Raising Set temperature");
            // The one-degree step is applied in the displayed units before conversion, so in
            // Fahrenheit mode a step is 1 °F, about 0.56 °C. The device is always sent Celsius.
            // A box that holds no number, as once focused until the next status tick, is reported
            // as in ButtonSetClick.
            try
            {
               // The step starts from the box's text, not the cached set point, e.g. a Celsius box
               // showing 25.0 sends 26.
               if (isCelsius)
                  gcmsg.SetUnitSetTemperature(Registry.port, Registry.address, float.Parse(lblSetTemp.Text) + 1);
               else
                  gcmsg.SetUnitSetTemperature(Registry.port, Registry.address, gcmsg.ToCelsius(float.Parse(lblSetTemp.Text) + 1));
            }
            catch (FormatException)
            {
               Log.Debug("Format exception in input set point");
               Error.show("Please check that you have entered a number into the set temperature box.");
            }
         }
      }

      private void ButtonSetDownClick(object sender, RoutedEventArgs e)
      {
         if (isConnected)
         {
            // Lower Temperature Set Point 1 degree
            Log.Debug("Lowering set temperature");
            try
            {
               // Mirror of ButtonSetUpClick with a step of minus one, e.g. a Fahrenheit box
               // showing 77.0 sends ToCelsius of 76.
               if (isCelsius)
                  gcmsg.SetUnitSetTemperature(Registry.port, Registry.address, float.Parse(lblSetTemp.Text) - 1);
               else
                  gcmsg.SetUnitSetTemperature(Registry.port, Registry.address, gcmsg.ToCelsius(float.Parse(lblSetTemp.Text) - 1));
            }
            catch (FormatException)
            {
               Log.Debug("Format exception in input set point");
               Error.show("Please check that you have entered a number into the set temperature box.");
            }
         }
      }

      private void SetFarenheit(object sender, RoutedEventArgs e)
      {
         // Switch to Farenheit Mode
         Log.Info("Switching to Farenheit");
         // UpdateDisplayUnits then clears the graph and changes the unit labels; the live values
         // switch on the next poll.
         isCelsius = false;
         UpdateDisplayUnits();
      }


      private void SetCelsius(object sender, RoutedEventArgs e)
      {
         // Switch to Celcius Mode
         Log.Info("Switching to Celcius");
         isCelsius = true;
         UpdateDisplayUnits();
      }

      /// <summary>
      /// Reads the device set point and replaces the graph's line with one from gStartTime to now,
      /// in display units.
      /// </summary>
      private void UpdateSetPointGraph()
      {
         float sp;
         // Are we connected?
         Log.Debug("Updating graph Set point");
         // Without a connection the line keeps its last pair.
         if (!isConnected)
         {
            Log.Warn("Device not connected");
            return;
         }

         // Get the new set point
         try
         {
            Log.Debug("Getting device Set point");
            // The device is read in Celsius and converted when the display is in Fahrenheit.
            sp = isCelsius ? gcmsg.GetUnitSetTemperature(Registry.port, Registry.address) : gcmsg.ToFarenheit(gcmsg.GetUnitSetTemperature(Registry.port, Registry.address));
         }
         catch (ArgumentNullException)
         {
            Log.Error("Unable to read device set point");
            ConnectionLost();
            return;
         }

         // Update the graph
         Log.Debug("Adding set point to graph");
         // The two points added here fill the two-point list, pushing out the previous pair.
         setPoint.Add((XDate)DateTime.Now, sp);
         setPoint.Add(gStartTime, sp);
      }

      /// <summary>
      /// Sends the set point typed in the box, converted to Celsius when the display is in
      /// Fahrenheit.
      /// </summary>
      private void ButtonSetClick(object sender, RoutedEventArgs e)
      {
         // Set point changed so update the UI element
         if (!isConnected)
         {
            Log.Warn("Attempted to change set point while device was not connected");
            return;
         }

         Log.Debug("Changing set point");
         try
         {
            // Get the new set point from the field and send to device
            gcmsg.SetUnitSetTemperature(Registry.port, Registry.address, isCelsius ? float.Parse(lblSetTemp.Text) : gcmsg.ToCelsius(float.Parse(lblSetTemp.Text)));
         }
         catch (FormatException)
         {
            // Reached when the box is empty or holds no number.
            Log.Debug("Format exception in input set point");
            Error.show("Please check that you have entered a number into the set temperature box.");
         }
         catch (Exception)
         {
            // Any other exception, such as a failed device write, is treated as a lost connection.
            Log.Error("Error updating set point");
            ConnectionLost();
            return;
         }
      }

      private void LblSetTempLostFocus(object sender, RoutedEventArgs e)
      {
         // Lets UpdateStatus refill the box from the device on its next tick.
         isSetTempFocused = false;
      }

      private void LblSetTempGotFocus(object sender, RoutedEventArgs e)
      {
         isSetTempFocused = true;
         // Clears the box so the user types a fresh value; it stays empty until focus leaves and a
         // poll refills it.
         lblSetTemp.Text = string.Empty;
      }

      private void LblSetTempKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
      {
         // Enter in the box sends the value as the Set button does.
         if (e.Key == System.Windows.Input.Key.Return)
         {
            ButtonSetClick(sender, e);
         }
      }

      /// <summary>
      /// Collects the application's log files into one zip in a temporary file, then copies it to a
      /// path the user picks.
      /// </summary>
      private void ButtonRetrieveLogsClick(object sender, RoutedEventArgs e)
      {
         // Set up a location to write to
         var tempFile = Path.GetTempFileName();

         // Zip all of the log files
         var filesToSend = Directory.GetFiles(Environment.CurrentDirectory).Where(file => file.Contains("log.txt.")).ToList();

         // GetTempFileName creates an empty file, so opening it succeeds and writing starts at its
         // beginning.
         using (var s = new FileStream(tempFile, FileMode.Open))
         using (var zipStream = new ZipOutputStream(s))
         {
            // Level 9 is the highest compression.
            zipStream.SetLevel(9); //maximum compression
            var buffer = new byte[4096];

            foreach (string file in filesToSend)
            {
               // Each entry is stored under its bare file name, stamped with the time of packing.
               var entry = new ZipEntry(Path.GetFileName(file)) { DateTime = DateTime.Now };
               zipStream.PutNextEntry(entry);

               using (var fs = File.OpenRead(file))
               {
                  int sourceBytes;

                  do
                  {
                     // Copies in 4096-byte chunks; the final read returns 0, writes nothing and
                     // ends the loop.
                     sourceBytes = fs.Read(buffer, 0, buffer.Length);
                     zipStream.Write(buffer, 0, sourceBytes);

                  } while (sourceBytes > 0);
               }
            }
            // Finish writes the zip's closing directory before the stream is closed.
            zipStream.Finish();
            zipStream.Close();
         }

         // Set up a file dialog for the user
         SaveFileDialog saveDlg = new SaveFileDialog();
         saveDlg.Title = "Save Logs";
         saveDlg.Filter = "zip files (*.zip)|*.zip";

         // Prompt the user
         if (saveDlg.ShowDialog() != true)
         {
            // A cancelled dialog leaves no temporary file behind.
            File.Delete(tempFile);
            return;
         }

         // Overwrite prompt
         if (File.Exists(saveDlg.FileName))
         {
            // An existing target is removed first, because File.Copy without overwrite fails on an
            // existing file.
            File.Delete(saveDlg.FileName);
         }

         // Move the file to the saved location.
         File.Copy(tempFile, saveDlg.FileName);
         // The temporary copy is removed once the zip is at the chosen path.
         File.Delete(tempFile);
      }
   }
}
