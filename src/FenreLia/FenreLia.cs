/*
 * Gathers diagnostic data for one device, described by a product-instance query string, and turns
 * it into solution documents grouped by builder name. It can run synchronously, or as a background
 * operation that reports progress and completion through events on the caller's synchronization
 * context. The private FindSolutionDocuments drives the whole pipeline. It validates the instance,
 * optionally strips its serial number and fetches a harvester template. It then keeps the builders
 * for the requested Services and downloads device XML files to disk, which also sets the
 * instance's online status. Last, it harvests, parses and builds per builder. Pending asynchronous
 * runs live in a locked dictionary keyed by product instance, and removing an entry is what
 * cancels a run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using VellaTia.Builders;
using VellaTia.Common;
using VellaTia.Harvesters;
using VellaTia.Parsers;
using System.Web.Script.Serialization;
using System.Reflection;

namespace VellaTia.Controller
{
    /// <summary>
    /// An empty designer category keeps this Component subclass from being opened in the Visual
    /// Studio forms designer.
    /// </summary>
    [DesignerCategory("")]
    public class FenreLia : Component
    {
        /// <summary>
        /// Limits how many LEDM files may come back as LedmHarvester.TimeoutText before
        /// CheckAndDownloadLedmFiles gives up and leaves the device offline. With 2, the first
        /// timeout is skipped and the second ends the download loop.
        /// </summary>
        private const int ledmWebRequestTimeoutMaxTimes = 2;
        private Uri EnvironmentUri { get; set; }
        private string[] Services { get; set; }
        private IHarvesterTemplateService HarvesterTemplateService { get; set; }
        /// <summary>
        /// These LEDM files are always added to the download set in CheckAndDownloadLedmFiles,
        /// whether or not a template is found. A HashSet there merges them with any XML files named
        /// by the template.
        /// </summary>
        private readonly string[] specificharvestFiles = { "DevMgmt/ProductConfigDyn.xml",
                                                            "DevMgmt/ProductStatusDyn.xml",
                                                            "DevMgmt/ConsumableConfigDyn.xml",
                                                            "DevMgmt/ProductUsageDyn.xml",
                                                            "DevMgmt/ProductUsageDataDyn.xml",
                                                            "DevMgmt/ProductLogsDyn.xml"};
        /// <summary>
        /// When true, FindSolutionDocuments returns right after the LEDM download and online check,
        /// without harvesting, parsing or building. The four-argument constructor passes false.
        /// </summary>
        private bool _justDownloadLedm = true;
        /// <summary>
        /// When true, the serial number is removed from the product instance before the template
        /// lookup, and optedOut=True is sent to the template service. Every constructor sets it
        /// from its OptOut argument.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        private bool _OptOut
        {
            get { return _optedOut; }
            set { _optedOut = value; }
        }
        private bool _optedOut = true;
        /// <summary>
        /// Maps each pending product instance (the AsyncOperation user state) to its
        /// AsyncOperation. An entry means the run is still wanted, and removing it is how
        /// cancellation and completion are signalled. The caller's thread and the worker thread
        /// both use it, so writes go through SyncRoot.
        /// </summary>
        private readonly ListDictionary _userStateToAsyncOp = new ListDictionary();
        private IFactory<IHarvester> HarvesterFactory { get; set; }
        private IFactory<IParser<string>> ParserFactory { get; set; }
        private IFactory<IBuilder<string>> BuilderFactory { get; set; }
        /// <summary>
        /// Uses the default harvester, parser and builder registrations, runs the full pipeline
        /// (justDownloadLedm false) and has no external cancel callback.
        /// </summary>
        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            bool OptOut)
            : this(
                environmentUri,
                services,
                harvesterTemplateService,
                InitializeHarvesterFactory(),
                InitializeParserFactory(),
                InitializeBuilderFactory(),
                OptOut,
                false)
        {
        }

        /// <summary>
        /// Same defaults as above, but the caller decides whether to stop after the LEDM download.
        /// </summary>
        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            bool OptOut,
            bool justDownloadLedm)
            : this(
                environmentUri,
                services,
                harvesterTemplateService,
                InitializeHarvesterFactory(),
                InitializeParserFactory(),
                InitializeBuilderFactory(),
                OptOut,
                justDownloadLedm)
        {
        }



        /// <summary>
        /// Adds an external cancel callback, which IsCancelled polls between pipeline stages.
        /// </summary>
        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            bool OptOut,
            bool justDownloadLedm,
            Func<bool> getCancelFlag)
            : this(
                environmentUri,
                services,
                harvesterTemplateService,
                InitializeHarvesterFactory(),
                InitializeParserFactory(),
                InitializeBuilderFactory(),
                OptOut,
                justDownloadLedm,
                getCancelFlag)
        {
        }

        /// <summary>
        /// Lets callers inject their own factories, for example to register other harvester or
        /// builder names, with no cancel callback.
        /// </summary>
        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            IFactory<IHarvester> harvesterFactory,
            IFactory<IParser<string>> parserFactory,
            IFactory<IBuilder<string>> builderFactory,
            bool OptOut,
            bool justDownloadLedm)
            : this(
                environmentUri,
                services,
                harvesterTemplateService,
                harvesterFactory,
                parserFactory,
                builderFactory,
                OptOut,
                justDownloadLedm,
                null)
        {

        }


        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            IFactory<IHarvester> harvesterFactory,
            IFactory<IParser<string>> parserFactory,
            IFactory<IBuilder<string>> builderFactory,
            bool OptOut,
            bool justDownloadLedm,
            Func<bool> getCancelFlag)
        {
            // The completion and progress callbacks must be bound before any asynchronous run can
            // post to them.
            InitializeCallbacks();
            EnvironmentUri = environmentUri;
            Services = services;
            HarvesterTemplateService = harvesterTemplateService;
            _OptOut = OptOut;
            HarvesterFactory = harvesterFactory;
            ParserFactory = parserFactory;
            BuilderFactory = builderFactory;
            _justDownloadLedm = justDownloadLedm;
            _getCancelFlag = getCancelFlag;
        }


        /// <summary>
        /// Creates an AsyncOperation bound to the caller's current SynchronizationContext, with the
        /// product instance as its user state, so progress and completion events are raised on that
        /// context. A product instance that is already pending throws ArgumentException before any
        /// work starts. The worker then runs on a thread-pool thread through the delegate's
        /// BeginInvoke.
        /// </summary>
        public IAsyncResult FindSolutionDocumentsAysnc(string productInstance)
        {
            AsyncOperation op = AsyncOperationManager.CreateOperation(productInstance);
            // Multiple threads will access the task dictionary,
            // so it must be locked to serialize access.
            if (_userStateToAsyncOp.SyncRoot != null)
            {
                lock (_userStateToAsyncOp.SyncRoot)
                {
                    if (_userStateToAsyncOp.Contains(productInstance))
                    {
                        throw new ArgumentException(
                        "productInstance parameter must be unique",
                        "productInstance");
                    }

                    _userStateToAsyncOp[productInstance] = op;
                }
            }

            // The delegate exists only so BeginInvoke can run FindSolutionDocumentsWorker with its
            // two arguments in the background.
            FindSolutionDocumentsCallback workerDelegate = FindSolutionDocumentsWorker;
            return workerDelegate.BeginInvoke(productInstance, op, null, null);
        }

        /// <summary>
        /// Removing the entry makes TaskCanceled return true. The worker then skips work if it has
        /// not started, stops before its next loop pass, and reports canceled in the completion
        /// event. An unknown task id is ignored.
        /// </summary>
        public void CancelFindSolutionDocumentsAsync(object taskId)
        {
            AsyncOperation asyncOp = _userStateToAsyncOp[taskId] as AsyncOperation;
            if (asyncOp == null)
            {
                return;
            }
            if (_userStateToAsyncOp.SyncRoot != null)
            {
                lock (_userStateToAsyncOp.SyncRoot)
                {
                    _userStateToAsyncOp.Remove(taskId);
                }
            }
        }

        /// <summary>
        /// Optional external cancellation source, supplied through the constructors.
        /// </summary>
        Func<bool> _getCancelFlag;
        bool _isCancelled = false;
        /// <summary>
        /// Cancellation is sticky. Once the callback returns true, _isCancelled stays true for the
        /// life of this instance, because it is set nowhere else. The callback is then no longer
        /// called.
        /// </summary>
        private bool IsCancelled()
        {
            if (_getCancelFlag != null && !_isCancelled)
                _isCancelled = _getCancelFlag();
            return _isCancelled;
        }

        /// <summary>
        /// Synchronous entry point. With a null AsyncOperation no progress is posted and the loop
        /// runs once. On return, productInstance may have lost its serial number and gained an
        /// &amp;isOnline= marker.
        /// </summary>
        public Dictionary<string, List<object>> FindSolutionDocuments(ref string productInstance)
        {
            return FindSolutionDocuments(ref productInstance, null);
        }

        public HarvesterTemplate GetHarvesterTemplate(string productLine, bool OptOut)
        {
            // Builds the service query from the product line and the opt-out flag, using
            // bool.ToString. For example, product line abc with OptOut true gives
            // "productLine=abc&optedOut=True".
            return HarvesterTemplateService.GetHarvesterTemplates("productLine=" + productLine + "&optedOut=" + OptOut.ToString());
        }
        private void logIni()
        {
            // When debug logging is on, records the entry and executing assembly names and the
            // product version at the start of each search.
            if (IXVEVO.SSF.Common.DebugLog.IsDebug)
            {
                IXVEVO.SSF.Common.DebugLog.LogWithProductInfo(Assembly.GetEntryAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Name, System.Windows.Forms.Application.ProductVersion, true);
            }
        }

        private static IFactory<IHarvester> InitializeHarvesterFactory()
        {
            // The registered keys are matched against each template file's Source in HarvestFiles.
            var factory = new HarvesterFactory();
            factory.Register<LedmHarvester>("ledm");
            factory.Register<NetApiHarvester>("netapi");
            factory.Register<DriverHarvester>("driver");
            factory.Register<RegistryHarvester>("registry");
            factory.Register<ConnectivityHarvester>("connectivity");
            return factory;
        }

        private static IFactory<IParser<string>> InitializeParserFactory()
        {
            // The registered keys are matched against TemplateFile.MatchType in
            // ParseFilesByBuilder.
            var factory = new ParserFactory<string>();
            factory.Register<XpathParser>("xpath");
            factory.Register<RegExParser>("regex");
            return factory;
        }

        private static IFactory<IBuilder<string>> InitializeBuilderFactory()
        {
            // The registered keys are matched against each template builder's Service when the
            // builders run.
            var factory = new BuilderFactory<string>();
            factory.Register<SfsBuilder>("sfs");
            factory.Register<CompressorBuilder>("Compressor");
            factory.Register<CQSBuilder>("CQS");
            factory.Register<OcvBuilder>("OCV");
            return factory;
        }

        /// <summary>
        /// Holds one entry per selected template builder, in template order, pairing it with its
        /// harvested files. A builder whose files could not be harvested still gets an entry, with
        /// an empty list.
        /// </summary>
        private class HarvestBuilderGrouping
        {
            public List<KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>> Builders { get; private set; }

            public HarvestBuilderGrouping()
            {
                Builders = new List<KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>>();
            }
        }

        /// <summary>
        /// Keeps each harvested file beside the template file that requested it, so the parser can
        /// use that template's MatchType and Matches.
        /// </summary>
        private class HarvesterPair
        {
            public TemplateFile Template { get; set; }
            public HarvestedFile File { get; set; }
        }

        /// <summary>
        /// A node with a non-blank MatchExpression is parsed directly and its children are ignored.
        /// Otherwise each child is parsed recursively and all results are joined. For a root with
        /// no expression and children A (with an expression) and B (no expression, child C), this
        /// parses A and C. A node with neither an expression nor children gives empty ParseData.
        /// </summary>
        private static ParseData<string> ParseRecursive(IParser<string> parser, MatchData matches, string fileText)
        {

            var parseData = new ParseData<string>();
            if (!Utilities.IsNullOrWhiteSpace(matches.MatchExpression))
            {
                parseData = ParseData<string>.Join(parseData, parser.ParseValues(fileText, matches));
            }
            else if (matches.Matches != null && matches.Matches.Count > 0)
            {
                foreach (var match in matches.Matches)
                {
                    parseData = ParseData<string>.Join(parseData, ParseRecursive(parser, match, fileText));
                }
            }

            return parseData;
        }
        #region FindSolutionDocumentsAsyncCode

        // This delegate enables asynchronous calls
        // Signature is similar to that of the worker event handler
        private delegate void FindSolutionDocumentsCallback(
            string productInstance,
            AsyncOperation asyncOp);

        private bool TaskCanceled(object taskId)
        {
            // ListDictionary's indexer returns null for a missing key, so both a cancelled run and
            // a finished run count as canceled here.
            return (_userStateToAsyncOp[taskId] == null);
        }

        // This event handler is executed when find document process is complete
        public event System.EventHandler<FindSolutionsCompletedEventArgs> FindSolutionDocumentsCompleted = delegate { };
        // This event handler is executed when after a progress bar update message is sent
        public event System.EventHandler<FindSolutionProgressChangedEventArgs> FindSolutionDocumentsProgressChanged = delegate { };

        // This holds progress message updates
        private SendOrPostCallback _onFindSolutionDocumentsCompletedCallback;
        private SendOrPostCallback _onFindSolutionDocumentsProgressReportCallback;

        /// <summary>
        /// AsyncOperation.Post and PostOperationCompleted call these callbacks on the context
        /// captured in FindSolutionDocumentsAysnc, so subscribers are raised there rather than on
        /// the worker thread.
        /// </summary>
        private void InitializeCallbacks()
        {
            _onFindSolutionDocumentsCompletedCallback = FindCompleted;
            _onFindSolutionDocumentsProgressReportCallback = ReportProgress;
        }


        // When the find is complete fire a completed event.
        private void FindCompleted(object operationState)
        {
            FindSolutionsCompletedEventArgs e = operationState as FindSolutionsCompletedEventArgs;
            // Both events start with an empty delegate, so raising them with no subscribers does
            // not throw.
            FindSolutionDocumentsCompleted(this, e);
        }

        // This method is executed as progress messages are sent
        // In this case we don't have much work
        // just post the progress to the invoked function
        private void ReportProgress(object state)
        {
            FindSolutionProgressChangedEventArgs e = state as FindSolutionProgressChangedEventArgs;
            FindSolutionDocumentsProgressChanged(this, e);
        }

        // This is the method executed by the background process
        // This is where the real work gets done
        private void FindSolutionDocumentsWorker(
            string productInstance,
            AsyncOperation asyncOp)
        {
            // If the run was cancelled before it began, both stay null and the completion event
            // reports canceled with no documents.
            Dictionary<string, List<object>> foundDocuments = null;
            System.Exception e = null;

            // First check that the task hasn't been canceled
            if (!TaskCanceled(asyncOp.UserSuppliedState))
            {
                try
                {
                    // Call the method that finds the documents
                    foundDocuments = FindSolutionDocuments(ref productInstance, asyncOp);
                }
                // Put exception on the return type
                catch (System.Exception ex)
                {
                    e = ex;
                }
            }

            // Cancellation is checked again after the work, so a cancel that arrives mid-run is
            // reported as canceled.
            CompletionMethod(
                foundDocuments,
                e,
                TaskCanceled(asyncOp.UserSuppliedState),
                asyncOp);
        }

        // this is our method that handles what to do when the background
        // worker is complete. We get that result and atach it to our result event args
        // for this async method. We also check the state to see if it was
        // canceled because we don't want to have a completed message or remove
        // from our task list since we could not have created a new task
        // at least until we remove the previous one
        private void CompletionMethod(
            Dictionary<string, List<object>> foundDocuments,
            System.Exception exception,
            bool canceled,
            AsyncOperation asyncOp)
        {
            // If the task was not previously canceled,
            // remove the task from the lifetime collection.
            if (!canceled)
            {
                // Removing the entry frees this product instance for a new asynchronous call. A
                // cancelled run needs no removal, because cancelling already removed it.
                if (_userStateToAsyncOp.SyncRoot != null)
                {
                    lock (_userStateToAsyncOp.SyncRoot)
                    {
                        _userStateToAsyncOp.Remove(asyncOp.UserSuppliedState);
                    }
                }
            }

            // Package the results of the operation in a 
            // FindSolutionsCompletedEventArgs.
            FindSolutionsCompletedEventArgs e =
                new FindSolutionsCompletedEventArgs(foundDocuments, exception, canceled, asyncOp.UserSuppliedState);

            // End the task. The asyncOp object is responsible 
            // for marshaling the call.
            // Note that after the call to OperationCompleted, 
            // asyncOp is no longer usable, and any attempt to use it
            // will cause an exception to be thrown.
            asyncOp.PostOperationCompleted(_onFindSolutionDocumentsCompletedCallback, e);
        }
        #endregion 
        // Find the solution documents ...
        // Updates to the status bar will be asynchronous
        // This code does the actual work of finding the documents
        private Dictionary<string, List<object>> FindSolutionDocuments(ref string productInstance, AsyncOperation asyncOp)
        {
            // Decides at the template lookup below whether the template service is queried at all.
            var isRunOnce = true;
            Dictionary<string, List<object>> foundDocuments = new Dictionary<string, List<object>>();
            // Together with the loop condition, runCount makes the body run at most once. With an
            // AsyncOperation it is skipped entirely if the run was cancelled before this point.
            var runCount = 0;
            try
            {
                logIni();
                while ((asyncOp == null && runCount == 0) || (asyncOp != null && !TaskCanceled(asyncOp.UserSuppliedState) && runCount == 0))
                {
                    // Progress posts do nothing in synchronous calls, where asyncOp is null.
                    PostSolutionProgress(1, "Finding document started ...", foundDocuments, asyncOp);
                    // Get the product instance ...
                    ProductInstance pi = new ProductInstance(productInstance);
                    if (!pi.IsValid)
                    {
                        // This exception is caught by the handler at the end of this method, which
                        // logs it and returns the empty dictionary.
                        throw new ArgumentException(
                            string.Format("Invalid product instance: {0}", productInstance),
                            "productInstance");
                    }
                    if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                    {
                        IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Using product instance " + productInstance, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                    }
                    PostSolutionProgress(5, "Getting the Harvester Template...", foundDocuments, asyncOp);
                    // The serial number is read before any stripping, so LEDM files are still
                    // saved under the device's serial folder when OptOut is set.
                    var sn = pi.SerialNumber;
                    #region Remove serial number part when OptOut is true
                    if (_OptOut)
                    {
                        // The lazy group stops at the next & or at the end, and (.|$) also
                        // consumes that &. "pl=abc&serialnumber=XY1&model=m" becomes
                        // "pl=abc&model=m". "pl=abc&serialnumber=XY1" becomes "pl=abc&", and the
                        // trailing & is removed below. The match is case-sensitive.
                        var snpattern = @"serialnumber=(.*?)(?=$|&)(.|$)";
                        productInstance = System.Text.RegularExpressions.Regex.Replace(productInstance, snpattern, "");
                        if (productInstance[productInstance.Length - 1] == '&')
                        {
                            productInstance = productInstance.Remove(productInstance.Length - 1);
                        }
                        if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] The serial number part is removed when OptOut is true: " + productInstance, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                        }
                    }
                    #endregion
                    // The template service is called only when isRunOnce is false. A null template
                    // leads to the no-template branch below.
                    var harvesterTemplate = isRunOnce ? null : (this.GetHarvesterTemplate(pi.ProductLine, _OptOut));
                    // IsCancelled reflects only the external callback. Cancellation of the
                    // AsyncOperation is checked by the loop condition.
                    if (this.IsCancelled()) return foundDocuments;
                    // Select the right harvesters ...
                    if (harvesterTemplate == null || harvesterTemplate.Builders == null || !harvesterTemplate.Builders.Any())
                    {
                        if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[WARN] No template was found.", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                        }
                        // Marks the status unknown first. CheckAndDownloadLedmFiles still fetches
                        // the fixed LEDM file list, with no template files, and may change the
                        // marker to online.
                        SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.unknow);
                        PostSolutionProgress(99, "No templates found.", foundDocuments, asyncOp);
                        CheckAndDownloadLedmFiles(harvesterTemplate, sn, ref productInstance);
                        return foundDocuments;
                    }
                    // With no Services list the method returns before any LEDM download.
                    if (this.Services == null)
                    {
                        PostSolutionProgress(99, "The Services parameter is 'null'. No builders will be run.", foundDocuments, asyncOp);
                        if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[WARN] The Services parameter is 'null'. No builders will be run.", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                        }
                        SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.unknow);
                        return foundDocuments;
                    }

                    // Service names are compared without regard to case. For example, Services
                    // ["sfs"] with builders SFS and CQS keeps only SFS.
                    var selectedBuilders = harvesterTemplate.Builders.Where(b => this.Services.Contains(b.Service, StringComparer.InvariantCultureIgnoreCase)).ToList();

                    if (selectedBuilders.Count != harvesterTemplate.Builders.Count)
                    {
                        // An empty selection ends the search with unknown status and no LEDM
                        // download.
                        if (!selectedBuilders.Any())
                        {
                            PostSolutionProgress(
                                99,
                                string.Format("No templates matched list of requested services: {0}.", String.Join(", ", this.Services)),
                                foundDocuments,
                                asyncOp);
                            if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                            {
                                IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[WARN] No templates matched list of requested services.", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                            }
                            SetProductInstanceOnlineStr(ref productInstance, enumOnlineStatus.unknow);
                            return foundDocuments;
                        }


                        Utilities.DebugExpensive(() =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Some builders were removed because they were not included in the Services parameter:");
                            sb.AppendFormat("\tAvailable builders: [{0}]\n", string.Join(", ", harvesterTemplate.Builders.Select(b => b.Service).ToArray()));
                            sb.AppendFormat("\tServices Parameter: [{0}]\n", string.Join(", ", this.Services));
                            sb.AppendFormat("\tRemaining builders: [{0}]", string.Join(", ", selectedBuilders.Select(b => b.Service).ToArray()));
                            return sb.ToString();
                        });
                    }

                    // The template is changed in place, so the LEDM download and harvesting see
                    // only the selected builders.
                    harvesterTemplate.Builders = selectedBuilders;

                    Utilities.DebugExpensive(() =>
                    {
                        // The lambda is declared null first so it can call itself through the
                        // variable.
                        Action<StringBuilder, MatchData> recurseMatches = null;
                        recurseMatches = (builder, matches) =>
                        {
                            if (!string.IsNullOrEmpty(matches.Name))
                            {
                                builder.AppendFormat("\t\t{0}: {1}\r\n", matches.Name, matches.MatchExpression);
                            }


                            foreach (var m in matches.Matches)
                            {
                                recurseMatches(builder, m);
                            }
                        };

                        StringBuilder sb = new StringBuilder();
                        // The count is the total number of files across the selected builders, not
                        // the number of builders.
                        sb.AppendFormat("Found {0} harvester templates.\r\n", harvesterTemplate.Builders.Aggregate(0, (i, pair) => i + pair.Files.Count));
                        foreach (var b in harvesterTemplate.Builders)
                        {
                            sb.AppendFormat("Builder {0}:\r\n", b.Service);
                            foreach (var file in b.Files)
                            {
                                sb.AppendFormat("\t{0}\r\n", file.FileName);
                                recurseMatches(sb, file.Matches);
                            }
                        }
                        return sb.ToString();
                    });
                    PostSolutionProgress(20, "Finished getting the harvester template.", foundDocuments, asyncOp);

                    // Find files ...
                    PostSolutionProgress(25, "Harvesting the files...", foundDocuments, asyncOp);
                    if (this.IsCancelled()) return foundDocuments;

                    // This can rewrite productInstance's isOnline marker, which is why the string
                    // is parsed again just below.
                    CheckAndDownloadLedmFiles(harvesterTemplate, sn, ref productInstance);
                    var cpi = new ProductInstance(productInstance);
                    // pi still holds the instance parsed before this step, so the fresh cpi is the
                    // one that shows the online status just set.
                    if (cpi.OnlineStatus == enumOnlineStatus.offline.ToString())
                    {
                        PostSolutionProgress(99, "The device is offline. No builders will be run.", foundDocuments, asyncOp);
                        return foundDocuments;
                    }
                    // For download-only runs the work ends here, after the files are on disk.
                    if (_justDownloadLedm) return foundDocuments;

                    // Harvesting uses the address from the original parse of the instance.
                    var harvestedFiles = this.HarvestFiles(pi.Address, harvesterTemplate);

                    Utilities.DebugExpensive(() =>
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Harvested {0} files.\r\n", harvestedFiles.Builders.Aggregate(0, (i, pair) => i + pair.Value.Count));
                        foreach (var keyValuePair in harvestedFiles.Builders)
                        {
                            sb.AppendFormat("Builder {0} - {1}:\r\n", keyValuePair.Key.Service, keyValuePair.Key.Description);

                            foreach (var harvesterPair in keyValuePair.Value)
                            {
                                var text = harvesterPair.File.Text;
                                if (text != null && text.Length > 60)
                                {
                                    // Long file text is cut for the log. A 100-character text
                                    // becomes its first 59 characters, with line breaks removed,
                                    // plus an ellipsis.
                                    text = text.Substring(0, 59).Replace(Environment.NewLine, "") + "…";
                                }
                                sb.AppendFormat("\t{0}: {1}\r\n", harvesterPair.File.Filename, text);
                            }
                        }
                        return sb.ToString();
                    });

                    PostSolutionProgress(49, "Finished harvesting the files.", foundDocuments, asyncOp);

                    // Find solutions ...
                    PostSolutionProgress(50, "Finding solutions ...", foundDocuments, asyncOp);
                    var parsedFiles = this.ParseFilesByBuilder(harvestedFiles);

                    Utilities.DebugExpensive(() =>
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Parsed {0} values.\r\n", parsedFiles.Count);
                        foreach (var kvp in parsedFiles)
                        {
                            foreach (var parsedValues in kvp.Value.Values)
                            {
                                var parsedValuesString = string.Join("&", parsedValues.Select(c => c.Key + "=" + c.Value).ToArray());
                                sb.AppendLine("\t" + parsedValuesString);
                            }
                        }
                        return sb.ToString();
                    });

                    // maxBuilder is the number of builder entries, which is never zero inside the
                    // loop. Progress uses integer division. For 3 builders the posts are 50+15=65,
                    // 50+30=80 and 50+45=95.
                    var maxBuilder = parsedFiles.Count;
                    var index = 0;
                    foreach (var kp in parsedFiles)
                    {
                        if (this.IsCancelled()) return foundDocuments;
                        index++;
                        // Each builder is found by its template Service and given the environment,
                        // the original product instance and the template's record limit before
                        // Build runs.
                        var builder = BuilderFactory.Find(kp.Key.Service);
                        builder.EnvironmentUri = EnvironmentUri;
                        builder.ProductInstance = pi;
                        builder.MaxRecordCount = harvesterTemplate.RecordCount;
                        var valueListForTheBuilder = new List<object>();
                        valueListForTheBuilder.AddRange(builder.Build(kp.Value));

                        Utilities.DebugExpensive(() =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendFormat("Output for builder {0}-{1}:\r\n", kp.Key.Service, kp.Key.Description);

                            foreach (var value in valueListForTheBuilder)
                            {
                                sb.AppendLine("\t" + new JavaScriptSerializer().Serialize(value));
                            }
                            return sb.ToString();
                        });

                        List<object> existingValueListForTheBuilder;
                        // Results are merged by the builder's Name. Two template builders that
                        // resolve to the same Name therefore add to one list.
                        if (foundDocuments.TryGetValue(builder.Name, out existingValueListForTheBuilder))
                        {
                            existingValueListForTheBuilder.AddRange(valueListForTheBuilder);
                        }
                        else
                        {
                            foundDocuments.Add(builder.Name, valueListForTheBuilder);
                        }

                        var percent = 50 + (45 * index / maxBuilder);

                        PostSolutionProgress(percent, "Finding solutions ...", foundDocuments, asyncOp);
                    }

                    PostSolutionProgress(98, "Finished getting solutions.", foundDocuments, asyncOp);
                    // This increment is what ends the loop after a single pass.
                    runCount++;
                }
            }
            catch (Exception ex)
            {
                // Every exception in the pipeline ends here. The number of UnifiedIoLauncher
                // processes and the exception are logged, then whatever documents were gathered so
                // far are returned. Nothing is rethrown.
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("UnifiedIoLauncher");
                if (processes == null || processes.Length == 0)
                {
                    if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                    {
                        IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[FindSolutionDocuments] Can't find UnifiedIoLauncher process!", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                    }
                }
                else
                {
                    if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                    {
                        IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[FindSolutionDocuments] UnifiedIoLauncher process count: " + processes.Length, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                    }
                }
                if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                {
                    IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[WARN] Excption in finding solution documents: " + ex.ToString(), IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                }
            }

            return foundDocuments;
        }

        /// <summary>
        /// Does nothing without an AsyncOperation. Otherwise it logs the step without checking
        /// IsDebug, posts the progress arguments to the caller's context, and sleeps one
        /// millisecond.
        /// </summary>
        private void PostSolutionProgress(int percent, string message, Dictionary<string, List<object>> foundDocuments, AsyncOperation op)
        {
            if (op == null) return;
            IXVEVO.SSF.Common.DebugLog.LogDebugMessage(string.Format("{0}%: {1}", percent, message), IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
            FindSolutionProgressChangedEventArgs args = new FindSolutionProgressChangedEventArgs(percent, message, foundDocuments, op.UserSuppliedState);
            op.Post(_onFindSolutionDocumentsProgressReportCallback, args);
            Thread.Sleep(1); // Make the bar appear to move slowly ...
        }


        public void SetProductInstanceOnlineStr(ref string ProductInstanceStr, enumOnlineStatus onlineSta)
        {
            // Cuts the string at the first "&isOnline=", dropping that marker and everything after
            // it, then appends the new status. For example, "pl=x&isOnline=unknow" set to online
            // gives "pl=x&isOnline=online". A marker at index 0 is not cut.
            int onlineStatusPosition = ProductInstanceStr.IndexOf("&isOnline=");
            if (onlineStatusPosition > 0)
            {
                ProductInstanceStr = ProductInstanceStr.Remove(onlineStatusPosition);
            }
            var onlineStatusPart = "&isOnline=" + onlineSta;
            if (!ProductInstanceStr.Contains(onlineStatusPart))
            {
                ProductInstanceStr = ProductInstanceStr + onlineStatusPart;
            }

            if (IXVEVO.SSF.Common.DebugLog.IsDebug)
            {
                IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Set device online status: " + ProductInstanceStr, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
            }
        }
        /// <summary>
        /// Builds the list of XML files to fetch from the template's files plus the fixed LEDM
        /// list, and fetches them all with an LedmHarvester. It saves each non-empty file under the
        /// serial's folder. The first non-empty file marks productInstance online. Repeated
        /// timeouts stop the loop and leave the status offline.
        /// </summary>
        public void CheckAndDownloadLedmFiles(HarvesterTemplate harvesterTemplate, string sn, ref string productInstance)
        {
            var pi = new ProductInstance(productInstance);
            // The status stays offline unless some file comes back with real text.
            enumOnlineStatus onlineSta = enumOnlineStatus.offline; //unknow/offline/online
            HashSet<string> harvestFileNames = new HashSet<string>();
            #region Add the LEDM xml file that the device need
            if (harvesterTemplate != null)
            {
                foreach (var template in harvesterTemplate.Builders)
                {
                    foreach (var file in template.Files)
                    {
                        string extension = "";
                        // The extension is the text after the last dot, and the check is
                        // case-sensitive. A name starting with its only dot, or ending in ".XML",
                        // is not counted as XML.
                        int dotPosition = file.FileName.LastIndexOf('.');
                        if (dotPosition > 0)
                        {
                            extension = file.FileName.Substring(dotPosition + 1);
                        }
                        if (extension == "xml")
                        {
                            harvestFileNames.Add(file.FileName);
                        }
                    }
                }
            }
            #endregion
            #region Add the LEDM xml file that supports IXVEVO SA
            foreach (var item in this.specificharvestFiles)
            {
                harvestFileNames.Add(item);
            }
            #endregion
            #region get the LEDM template files from the file names
            var harvestFileNameList = harvestFileNames.ToList();
            // Each name becomes a TemplateFile with source Ledm and XPath matching, the form the
            // LedmHarvester is given below.
            var ledmTemplateFiles = new TemplateFile[harvestFileNameList.Count];
            for (var i = 0; i < harvestFileNameList.Count; i++)
            {
                ledmTemplateFiles[i] = new TemplateFile();
                ledmTemplateFiles[i].FileName = harvestFileNameList[i];
                ledmTemplateFiles[i].Source = "Ledm";
                ledmTemplateFiles[i].MatchType = "Xpath";
            }
            #endregion
            // The harvester is created directly rather than through HarvesterFactory, so this step
            // does not depend on factory registrations.
            var ledmHarvester = new LedmHarvester();
            var harvestedFiles = ledmHarvester.HarvestFiles(productInstance, ledmTemplateFiles);
            if (IXVEVO.SSF.Common.DebugLog.IsDebug)
            {
                IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Getting files for device: " + sn.ToUpper(), IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
            }
            // Counts files that came back as the timeout marker.
            var timeoutTimes = 0;
            foreach (HarvestedFile hFile in harvestedFiles)
            {
                // External cancellation stops downloading, but the status fallback after the loop
                // still runs.
                if (this.IsCancelled()) break;
                if (hFile != null)
                {
                    if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                    {
                        IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Check the harvest xml file first: " + hFile.Filename, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                    }
                    string extension = "";
                    int dotPosition = hFile.Filename.LastIndexOf('.');
                    if (dotPosition > 0)
                    {
                        extension = hFile.Filename.Substring(dotPosition + 1);
                    }
                    if (extension == "xml")
                    {
                        if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Try to save the harvest file:\u00A0" + hFile.Filename, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                        }

                        try
                        {
                            var fileText = hFile.Text;
                            if (fileText != null)
                            {
                                // Timeouts count only while the device is not yet known to be
                                // online. With a limit of 2, the first timeout skips its file and
                                // the second ends the loop with status offline.
                                if (onlineSta != enumOnlineStatus.online && fileText == LedmHarvester.TimeoutText)
                                {
                                    timeoutTimes++;
                                    if (timeoutTimes < ledmWebRequestTimeoutMaxTimes)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                                        {
                                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage(@"[WARN] Retrieving LEDM xml file timeout times is " + ledmWebRequestTimeoutMaxTimes + @", it means the device is offline, no other actions will be done", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                                        }
                                        break;
                                    }

                                }
                                // Empty text is skipped without counting as a timeout or changing
                                // the status.
                                if (fileText != "")
                                {
                                    // The instance is parsed again from the current string, and
                                    // isOnline=online is written only if it is not already set.
                                    pi = new ProductInstance(productInstance);
                                    if (pi.OnlineStatus != enumOnlineStatus.online.ToString())
                                    {
                                        onlineSta = enumOnlineStatus.online;
                                        SetProductInstanceOnlineStr(ref productInstance, onlineSta);
                                    }
                                    // Online status is set before saving, so a file that then
                                    // fails to load as XML still marks the device online. The save
                                    // error is logged and the file is skipped.
                                    saveLedmXmlFilesForHPSA(fileText, hFile.Filename, sn);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                            {
                                IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[ERROR] " + hFile.Filename + " is not a right xml file, and will not be saved: " + ex.ToString(), IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                            }
                        }
                    }
                }
            }
            // pi holds the last parse of productInstance, taken before any change made in the
            // loop. An empty status there makes sure a marker is written, using onlineSta: offline
            // unless some file marked the device online.
            if (pi.OnlineStatus == "")
            {
                if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                {
                    IXVEVO.SSF.Common.DebugLog.LogDebugMessage(@"[WARN] No useful LEDM xml file was found, this case was seen as offline.", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                }
                SetProductInstanceOnlineStr(ref productInstance, onlineSta);
            }
        }
        /// <summary>
        /// Loading the text into XmlDocument first rejects text that is not well-formed XML. The
        /// file is saved under a fixed Devices folder in ProgramData, inside a folder named by the
        /// upper-cased serial number. For example, serial abc and file DevMgmt/ProductConfigDyn.xml
        /// give Devices\ABC\DevMgmt\ProductConfigDyn.xml after GetFullPath normalizes the slash.
        /// </summary>
        private void saveLedmXmlFilesForHPSA(string fContent, string fileName, string sn)
        {
            try
            {
                System.Xml.XmlDocument fileXml = new System.Xml.XmlDocument();
                fileXml.LoadXml(fContent);
                if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                {
                    IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Saving the harvest file", IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                }
                string devicesRoot = System.IO.Path.GetFullPath("c:\\ProgramData\\IXVEVO\\IXVEVO Support Framework\\Devices\\");
                string deviceDir = System.IO.Path.GetFullPath(devicesRoot + sn.ToUpper());
                // A serial number whose full path resolves outside the Devices root, for example
                // through ".." segments, or resolves to the root itself, is rejected.
                if (!IsUnderFolder(deviceDir, devicesRoot))
                {
                    throw new ArgumentException("Invalid serial number: " + sn, "sn");
                }
                string filePath = System.IO.Path.GetFullPath(deviceDir + "\\" + fileName);
                // In the same way, the file name must resolve strictly inside the device folder.
                if (!IsUnderFolder(filePath, deviceDir))
                {
                    throw new ArgumentException("Invalid file name: " + fileName, "fileName");
                }
                string dirPath = System.IO.Path.GetDirectoryName(filePath);
                // Nested folders in the file name, such as DevMgmt, are created as needed.
                if (!System.IO.Directory.Exists(dirPath))
                {
                    System.IO.Directory.CreateDirectory(dirPath);
                }
                if (IXVEVO.SSF.Common.DebugLog.IsDebug)
                {
                    IXVEVO.SSF.Common.DebugLog.LogDebugMessage("[INFO] Saving the harvest file:\u00A0" + filePath, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                }
                fileXml.Save(filePath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static bool IsUnderFolder(string fullPath, string folder)
        {
            // A trailing backslash is added so a sibling like Devices2 does not pass for a child
            // of Devices. The path must also be strictly longer, so the folder itself is not
            // counted as under it. The comparison ignores case: C:\D\ABC is under C:\D, but C:\D
            // is not.
            string root = folder.EndsWith("\\") ? folder : folder + "\\";
            return fullPath.Length > root.Length && fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }



        private HarvestBuilderGrouping HarvestFiles(string productInstance, HarvesterTemplate harvesterTemplate)
        {
            // Produces one grouping entry per builder, in template order. Each builder's files are
            // split by Source, and each group goes to the harvester registered under that name.
            var harvestedFiles = new HarvestBuilderGrouping();
            var harvesterCache = new Dictionary<string, IHarvester>();

            foreach (var builder in harvesterTemplate.Builders)
            {
                var harvestedBuilderFiles = new List<HarvesterPair>();
                foreach (var group in builder.Files.GroupBy(f => f.Source))
                {
                    IHarvester harvester;
                    if (!harvesterCache.TryGetValue(group.Key, out harvester))
                    {
                        // A source with no registered harvester is logged and its files are left
                        // out. The builder still gets an entry.
                        harvester = this.HarvesterFactory.Find(group.Key);
                        if (harvester == null)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage(string.Format("Cannot\u00A0find\u00A0harvester\u00A0with\u00A0name\u00A0'{0}'.", group.Key), IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                            continue;
                        }
                    }

                    // Template files and harvested files are paired by position, and pairing stops
                    // at the shorter sequence. For example, 3 template files and 2 harvested files
                    // give 2 pairs. An exception while enumerating logs the error and keeps the
                    // pairs made so far.
                    var templateFileEnumerator = group.GetEnumerator();
                    var harvestedFileEnumerator = harvester.HarvestFiles(productInstance, group).GetEnumerator();
                    while (true)
                    {
                        try
                        {
                            var templHasNext = templateFileEnumerator.MoveNext();
                            var harvestHasNext = harvestedFileEnumerator.MoveNext();

                            if (!templHasNext || !harvestHasNext) break;
                            harvestedBuilderFiles.Add(new HarvesterPair()
                            {
                                Template = templateFileEnumerator.Current,
                                File = harvestedFileEnumerator.Current
                            });
                        }
                        catch (Exception ex)
                        {
                            IXVEVO.SSF.Common.DebugLog.LogDebugMessage("error in fenrelia: " + ex.Message, IXVEVO.SSF.Common.DebugLog.IndentType.AddOne);
                            break;
                        }
                    }
                }

                // Builders with no pairs are still added, so the build stage runs for them with
                // empty parse data.
                harvestedFiles.Builders.Add(new KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>(builder, harvestedBuilderFiles));
            }

            return harvestedFiles;
        }


        /// <summary>
        /// Produces one ParseData per builder by joining the results of every harvested file. Each
        /// file is parsed recursively by the parser registered for its MatchType. Files with no
        /// such parser, or with no harvested file, are skipped. The builder keeps its entry with
        /// empty data.
        /// </summary>
        private List<KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>> ParseFilesByBuilder(HarvestBuilderGrouping harvestedFiles)
        {
            var parserCache = new Dictionary<string, IParser<string>>();
            var parsedBuilderFiles = new List<KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>>();

            foreach (var harvestedBuilder in harvestedFiles.Builders)
            {
                var parsedData = new ParseData<string>();
                foreach (var harvesterFile in harvestedBuilder.Value)
                {
                    TemplateFile file = harvesterFile.Template;
                    IParser<string> parser;
                    if (!parserCache.TryGetValue(file.MatchType, out parser))
                    {
                        parser = this.ParserFactory.Find(file.MatchType);
                    }

                    if (parser != null && harvesterFile.File != null)
                    {
                        // ParseRecursive walks the template file's match tree against the
                        // harvested text.
                        parsedData = ParseData<string>.Join(parsedData, ParseRecursive(parser, file.Matches, harvesterFile.File.Text));
                    }
                }

                parsedBuilderFiles.Add(new KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>(harvestedBuilder.Key, parsedData));
            }

            return parsedBuilderFiles;
        }
    }
}
