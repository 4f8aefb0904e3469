/*
 * Drives the troubleshooting window. When the view loads, it gathers header lines from the
 * application and server configuration and the sync, push and client log files into one text,
 * shown in a monospaced FlowDocument. SendLogs builds the same text on a worker thread, zips it
 * into a single entry and passes the bytes to the log sender. It then records the outcome and time
 * in the application configuration and broadcasts a SendLogStatusChanged message. Sending is
 * allowed only when the user is logged in, the sender is idle and the network is available; an
 * initial async check and broker messages keep network availability current. The log sender's
 * IsSendingLog flag is shared state: it is read at construction and by CanSendLogs, and set and
 * cleared around each send.
 */
using VELNORA.ComponentModel;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Helpers;
using VELNORA.Messaging;
using Topics.Radical;
using Topics.Radical.ComponentModel;
using Topics.Radical.Diagnostics;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Thread=System.Threading.Thread;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Text;
using System.Net;
using Ionic.Zip;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
	/// Handles TroubleshootingView operations.
	/// </summary>
	public class TroubleshootingViewModel : AbstractViewModel, IExpectViewLoadedCallback
	{
		/// <summary>
		/// Static reference to the localized strings.
		/// </summary>
		private static VELNORA.Desktop.Resources.Localization.Troubleshooting _localization = new VELNORA.Desktop.Resources.Localization.Troubleshooting();
		private readonly IApplicationConfiguration _configuration;
	    private readonly IServerConfiguration _serverConfiguration;
	    private readonly ILogSenderService _logSender;
        private readonly IMessageBroker _broker;
	    private readonly INetworkStatusService _networkStatusService;
	    private readonly IDispatcher _dispatcher;

	    public Troubleshooting Localization
	    {
	        get { return _localization; }
	    }

        public string WindowTitle
		{
            get { return Troubleshooting.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="TroubleshootingViewModel" /> class.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="serverConfiguration"></param>
	    /// <param name="logSender"></param>
	    /// <param name="messageBroker"></param>
	    /// <param name="networkStatusService"></param>
	    /// <param name="dispatcher"></param>
	    public TroubleshootingViewModel(IApplicationConfiguration configuration,
	                                    IServerConfiguration serverConfiguration,
	                                    ILogSenderService logSender,
	                                    IMessageBroker messageBroker,
	                                    INetworkStatusService networkStatusService,
	                                    IDispatcher dispatcher)
        {
	        _configuration = configuration;
	        _serverConfiguration = serverConfiguration;
	        _logSender = logSender;
	        _broker = messageBroker;
	        _networkStatusService = networkStatusService;
	        _dispatcher = dispatcher;

            // Any change to IsNetworkAvailable also raises a change notification for CanSendLogs,
            // because CanSendLogs is computed and has no storage of its own.
            GetPropertyMetadata(() => IsNetworkAvailable)
                .AddCascadeChangeNotifications(() => CanSendLogs);
	        // Starts the asynchronous check; its value arrives later through the continuation, so
	        // CanSendLogs may change after the window is already shown.
	        CheckNetworkStatus();

	        //set up listener to the events, if they come while the 
            //windows is active make sure it is aware of the current situation
            _broker.Subscribe<NetworkAvailableMessage>(this, InvocationModel.Safe, (s, msg) =>
            {
                IsNetworkAvailable = true;
            });
            _broker.Subscribe<NetworkUnavailableMessage>(this, InvocationModel.Safe, (s, msg) =>
            {
                IsNetworkAvailable = false;
            });

	        // A window opened while an earlier send is still running shows the in-progress caption
	        // instead of the normal one.
	        if (!_logSender.IsSendingLog)
	        {
                SendLogLabel = Troubleshooting.SendLogButtonText;
	        }
	        else
	        {
                SendLogLabel = Troubleshooting.SendingLogButtonText;
	        }
        }

	    private void CheckNetworkStatus()
	    {
	        // The continuation is scheduled on the synchronization context that is current during
	        // construction, so the constructor must run on a thread that has one;
	        // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
	        // otherwise. If the check faults, reading t.Result rethrows inside the continuation
	        // and IsNetworkAvailable is left unchanged.
	        _networkStatusService.IsNetworkAvailableAsync()
	            .ContinueWith(t => { IsNetworkAvailable = t.Result; }, TaskScheduler.FromCurrentSynchronizationContext());
	    }

	    /// <summary>
        /// The log text
        /// </summary>
        public string Log
        {
            get { return GetPropertyValue(() => Log); }
            set { SetPropertyValue(() => Log, value); }
        }

        /// <summary>
        /// The label of the send log button
        /// </summary>
        public string SendLogLabel
        {
            get { return GetPropertyValue(() => SendLogLabel); }
            set { SetPropertyValue(() => SendLogLabel, value); }
        }

	    /// <summary>
	    /// Returns true if the network is available.
	    /// </summary>
	    [MementoPropertyMetadata(TrackChanges = false)]
	    public bool IsNetworkAvailable
	    {
	        get { return GetPropertyValue(() => IsNetworkAvailable); }
	        private set { SetPropertyValue(() => IsNetworkAvailable, value); }
	    }

	    /// <summary>
        /// True when the window is still loading
        /// </summary>
        public bool IsBusy
        {
            get { return GetPropertyValue(() => IsBusy); }
            set { SetPropertyValue(() => IsBusy, value); }
        }

        /// <summary>
        /// The log FlowDocument
        /// </summary>
        public FlowDocument LogDocument
        {
            get { return GetPropertyValue(() => LogDocument); }
            set { SetPropertyValue(() => LogDocument, value); }
        }

	    #region IViewModel Members

	    /// <summary>
	    /// Returns true if the user is logged in and the send logs button shall be enabled.
	    /// </summary>
	    public bool CanSendLogs
	    {
	        // All three must hold; for example, logged in and online but with a send in progress
	        // gives false. Only IsNetworkAvailable raises notifications for this property through
	        // the cascade, so changes to the other two need an explicit OnPropertyChanged.
	        get { return _configuration.IsLoggedIn && !_logSender.IsSendingLog && IsNetworkAvailable; }
	    }

	    /// <summary>
	    /// This method is called once by the framework when a new attached view is being initialized.
	    /// </summary>
	    public void OnViewLoaded()
	    {
	        //prepare the sync log on the worker thread
            string log = String.Empty;

	        // The worker fills the captured local log, and the continuation reads it only after
	        // the first task has finished. ContinueWith has no options here, so it also runs when
	        // PrepareLogFile throws: log then stays empty, the document shows an empty paragraph
	        // and IsBusy is cleared.
	        Task.Factory.StartNew(() =>
	                                  {
	                                      IsBusy = true;
	                                      log = PrepareLogFile();
	                                  })
                .ContinueWith(result =>
	                          {
                                  // The Paragraph and FlowDocument are created inside the
                                  // dispatcher call because WPF document objects belong to the
                                  // thread that creates them, and the view uses them on the UI
                                  // thread.
                                  _dispatcher.Dispatch(() =>
                                                           {
                                                               var paragraph = new Paragraph();
                                                               paragraph.FontFamily = new FontFamily("Courier New");
                                                               paragraph.Inlines.Add(log);
                                                               LogDocument = new FlowDocument(paragraph);

                                                               IsBusy = false;
                                                           });
	                          });

	    }

        /// <summary>
        /// Prepares the log file with all logs.
        /// One call at a time: the window's first load and a send share the "_temp" copies.
        /// </summary>
        /// <returns></returns>
	    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	    public string PrepareLogFile()
	    {
	        //Get all log files which need to be prepared and zipped
            var sb = new StringBuilder();
            // Both configurations append their header lines first, then a blank line separates
            // them from the log sections that follow.
            _configuration.GenerateLogHeaders(sb);
            _serverConfiguration.GenerateLogHeaders(sb);

            sb.AppendLine();

            var location = FileSystem.GetCurrentDirectory();

	        //Sync log
            var syncLogLocation = Path.Combine(location, Properties.Settings.Default.SyncLogFileName);
	        string syncLog;
	        // Each section is optional: a missing file adds nothing, not even its start and end
	        // markers.
	        if (File.Exists(syncLogLocation))
	        {
                sb.AppendLine();
                sb.AppendLine("******************** SYNC LOG ******************");
                sb.AppendLine();

                // Copies to a sibling "_temp" file, overwriting any earlier copy, and reads the
                // copy, so the text is a snapshot taken at copy time. Any IO failure here
                // propagates to the caller.
                File.Copy(syncLogLocation, syncLogLocation + "_temp", true);
                syncLog = File.ReadAllText(syncLogLocation + "_temp");
	            sb.AppendLine(syncLog);

                sb.AppendLine();
                sb.AppendLine("******************** END SYNC LOG ******************");
                sb.AppendLine();
	        }

            //Push log
            var pushLogLocation = Path.Combine(location, Properties.Settings.Default.PushLogFileName);
            string pushLog;
            if (File.Exists(pushLogLocation))
            {
                sb.AppendLine();
                sb.AppendLine("******************** PUSH LOG ******************");
                sb.AppendLine();

                File.Copy(pushLogLocation, pushLogLocation + "_temp", true);
                pushLog = File.ReadAllText(pushLogLocation + "_temp");
                sb.AppendLine(pushLog);

                sb.AppendLine();
                sb.AppendLine("******************** END PUSH LOG ******************");
                sb.AppendLine();
            }

            //Client log
            var clientLogLocation = Path.Combine(location, "client.log");
            if (File.Exists(clientLogLocation))
            {
                sb.AppendLine();
                sb.AppendLine("******************** CLIENT LOG ******************");
                sb.AppendLine();
            
                File.Copy(clientLogLocation, clientLogLocation + "_temp", true);
                string clientLog = File.ReadAllText(clientLogLocation + "_temp");
                sb.AppendLine(clientLog);
                
                sb.AppendLine();
                sb.AppendLine("******************** END CLIENT PUSH LOG ******************");
                sb.AppendLine();
            }

            //Client logs
            for (int i = 0; i < 5; i++)
            {
                // Covers client00.log to client04.log: i.ToString("00") pads to two digits, so i =
                // 3 gives client03.log. Files with a higher index are not read.
                var clientFileName = string.Format("client{0}.log", i.ToString("00"));
                var clientFile = Path.Combine(location, clientFileName);
                if (File.Exists(clientFile))
                {
                    sb.AppendLine();
                    // AppendFormat adds no line break, so the following AppendLine ends the marker
                    // line. The marker shows the unpadded index, for example 3 rather than 03.
                    sb.AppendFormat("******************** CLIENT LOG {0} ******************", i);
                    sb.AppendLine();
                    sb.AppendLine();

                    File.Copy(clientFile, clientFile + "_temp", true);
                    string clientLog = File.ReadAllText(clientFile + "_temp");
                    sb.AppendLine(clientLog);

                    sb.AppendLine();
                    sb.AppendFormat("******************** END CLIENT LOG {0} ******************", i);
                    sb.AppendLine();
                }
            }

	        // Sections always appear in a fixed order: headers, sync, push, client.log, then the
	        // numbered client logs in ascending order.
	        return sb.ToString();
	    }

	    /// <summary>
	    /// Sends the last log to the logging server.
	    /// </summary>
	    public void SendLogs()
	    {
	        // Set before the work starts so that CanSendLogs reads false at once. IsSendingLog
	        // lives on the shared service, so this object does not observe the change, and the
	        // notification on the next line has to be raised by hand.
	        _logSender.IsSendingLog = true;
            OnPropertyChanged(() => CanSendLogs);
            SendLogLabel = Troubleshooting.SendingLogButtonText;

	        byte[] zipFile = null;

            // Captured on the calling thread, which must have a synchronization context. Both
            // continuations below run on it, so SendFile is called and the configuration is
            // updated on that thread.
            var scheduler = TaskScheduler.FromCurrentSynchronizationContext();

	        Task.Factory.StartNew(() =>
	                                  {
                                          //Prepare log file and zip it
	                                      var log = PrepareLogFile();
	                                      var file = PrepareZip(log);

	                                      // ToArray copies the whole buffer regardless of the
	                                      // stream's position, which Save leaves at the end.
	                                      zipFile = file.ToArray();
		                              })
                .ContinueWith(task =>
	                          {
                                  _logSender.SendFile(zipFile)
                                      .ContinueWith( t =>
	                                  {
	                                      // A faulted upload, or any status other than 200 OK,
	                                      // records failure; only HttpStatusCode.OK records
	                                      // success.
	                                      if (t.IsFaulted)
	                                      {
	                                          _configuration.LastSendLogSuccessfull = false;
	                                      }
	                                      else
	                                      {
	                                          var response = t.Result;
	                                          if (response == HttpStatusCode.OK)
	                                          {
	                                              _configuration.LastSendLogSuccessfull = true;
	                                          }
	                                          else
	                                          {
	                                              _configuration.LastSendLogSuccessfull = false;
	                                          }
	                                      }
                                          // The time is recorded for every outcome, using the
                                          // current culture's short date and time pattern ("g").
                                          _configuration.LastSendLogDate = DateTime.Now.ToString( "g" );

                                          var msg = new SendLogStatusChanged();
	                                      msg.Label = Troubleshooting.SendLogButtonText;

                                          // Cleared before the broadcast so that handlers of
                                          // SendLogStatusChanged see the sender as idle.
                                          _logSender.IsSendingLog = false;

                                          _broker.Broadcast(this, msg);
	                                  }, scheduler);
	                          }, scheduler);

            //send the close message
            _broker.Broadcast(this, new CloseViewRequest(this));
	    }

        /// <summary>
        /// Cancels this dialogue
        /// </summary>
        public void Cancel()
        {
            //send the close message
            _broker.Broadcast(this, new CloseViewRequest(this));
        }

	    private MemoryStream PrepareZip(string syncLog)
	    {
	        using (var zip = new ZipFile())
	        {
                // The whole text goes into one entry named by HeaderLogFileName; nothing is read
                // from disk here.
                zip.AddEntry(Properties.Settings.Default.HeaderLogFileName, syncLog);

	            var tempZipFile = new MemoryStream();
	            tempZipFile.Seek( 0, SeekOrigin.Begin );

	            zip.Save(tempZipFile);

	            // The stream is returned without being disposed and outlives the ZipFile, which
	            // the using block disposes after Save has written all the bytes.
	            return tempZipFile;
	        }
	    }

	    #endregion
	}
}
