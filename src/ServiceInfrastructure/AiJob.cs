/*
 * Runs one indexing pass as a Quartz job. It records an alive-state, checks once whether the Keil
 * OCR step is usable, and then walks each ID returned by the database analyser. For each ID it
 * extracts the files from a fresh archive server, optionally sends each file through Keil, runs
 * the own OCR recognizer, and feeds recognized text into one Lucene transaction, deleting local
 * files as it goes. AiJobFactory sets AnotherJobActive before Execute, and a true value makes the
 * run return at once. An error on one ID is logged and the loop moves on, while an error outside
 * the loop is logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Archiv;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using ALVEDOR.ArchivIndexerService.Wrapper.Lucene;
using ALVEDOR.ArchivIndexerService.WflowJobs;

using Quartz;

namespace ALVEDOR.ArchivIndexerService.ServiceInfrastructure
{
    public class AiJob : IJob
    {
        private readonly GrunddatAdapter _grunddatAdapter;
        private readonly ILogger _logger;
        private readonly ServiceAdapter _serviceAdapter;
        private readonly DatabaseAnalyser _databaseAnalyser;
        private readonly ArchivExtractor _archivExtractor;
        private readonly ArchivSrvFactory _archivSrvFactory;
        private readonly KeilOcrAnalyzer _keilAnalyzer;
        private readonly OcrRecognizer _ocrRecognizer;
        private readonly LuceneClientWrapper _luceneClient;
        private readonly LuceneAdapter _luceneAdapter;
        private readonly CleanupManager _cleanupManager;
        private readonly BasicsWrapperFactory _basicsWrapperFactory;

        public AiJob(ILogger logger, GrunddatAdapter grunddatAdapter, ServiceAdapter serviceAdapter, DatabaseAnalyser databaseAnalyser, ArchivExtractor archivExtractor, ArchivSrvFactory archivSrvFactory, KeilOcrAnalyzer keilAnalyzer, OcrRecognizer ocrRecognizer, LuceneClientWrapper luceneClient, LuceneAdapter luceneAdapter, CleanupManager cleanupManager, BasicsWrapperFactory basicsWrapperFactory)
        {
            this._logger = logger;
            this._grunddatAdapter = grunddatAdapter;
            this._serviceAdapter = serviceAdapter;
            this._databaseAnalyser = databaseAnalyser;
            this._archivExtractor = archivExtractor;
            this._archivSrvFactory = archivSrvFactory;
            this._keilAnalyzer = keilAnalyzer;
            this._ocrRecognizer = ocrRecognizer;
            this._luceneClient = luceneClient;
            this._luceneAdapter = luceneAdapter;
            this._cleanupManager = cleanupManager;
            this._basicsWrapperFactory = basicsWrapperFactory;
        }

        /// <summary>
        /// Set by AiJobFactory when the job is created; true means an earlier job has not been
        /// returned yet, so Execute does nothing.
        /// </summary>
        public bool AnotherJobActive { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            if (this.AnotherJobActive)
            {
                this._logger.LogInfo($"Another job is active, so skipping this execution.");
                return;
            }

            this._logger.LogInfo($"New execution.");

            try
            {
                this._logger.LogInfo("Log Alive-State to bnWin.");
                this._grunddatAdapter.LogIsAlive();

                this._logger.LogDebug("Checking for installed OCR-service.");
                // Evaluated once per run: if the service is not running or its directories are
                // missing, every file of this run skips the Keil step.
                var svcAlive = this._serviceAdapter.CheckInstalledService();

                this._logger.LogInfo("Check for new files");
                // The IDs are fully read before the loop starts; they come newest first because
                // the query sorts by ID descending.
                var ids = this._databaseAnalyser.GetNewFiles();
                foreach (var id in ids)
                {
                    try
                    {
                        // A new archive server is requested for each ID and disposed when that
                        // ID's block ends, also when it throws.
                        using var archiv = this._archivSrvFactory.RequestArchivSrv();

                        // One Lucene transaction per ID. It is written only after all of that ID's
                        // files are processed, so an exception skips the write and the marking.
                        this._luceneClient.BeginneTransaktion();
                        var recognized = false;

                        //get data from archive
                        this._logger.LogInfo($"Extract file-no \"{id}\" from archive.");
                        var archivalFiles = this._archivExtractor.ExtractArchivById(archiv, id);

                        foreach (var file in archivalFiles)
                        {
                            var extractedfilename = new FileInfo(file.ExtractedLocalFilepath).Name;

                            //keil-ocr-service after archiv
                            string resultFilename;
                            if (svcAlive)
                            {
                                this._logger.LogInfo($"Send file " + extractedfilename + " to text-recognition-service by keil-ocr.");
                                resultFilename = this._keilAnalyzer.AnalyzePdfDocument(file.ExtractedLocalFilepath);
                            }
                            else
                            {
                                this._logger.LogInfo($"Skip text-recognition-service by keil-ocr for file " + extractedfilename + ".");
                                // Without Keil the extracted file itself goes to the recognizer,
                                // so resultFilename equals the extracted path and the OCR-file
                                // cleanup below is skipped.
                                resultFilename = file.ExtractedLocalFilepath;
                            }

                            this._logger.LogDebug("Continue working with " + resultFilename + ".");

                            this._logger.LogInfo($"Send file " + extractedfilename + " to Ocr-recognition by alvedor.");
                            // A false result adds nothing for this file; the ID is still marked if
                            // another of its files is recognized.
                            var(result, resultText) = this._ocrRecognizer.Analyze(resultFilename);

                            if (result == false)
                            {
                                this._logger.LogInfo($"Skipping " + extractedfilename + ". Mark for next turn.");
                            }
                            else
                            {
                                this._logger.LogInfo("Create lucence-exchange-file.");
                                var package = this._luceneAdapter.CreatePackage(id, file.OriginFilename, resultText);
                                this._luceneClient.VerarbeiteDatensatz(package);
                                recognized = true;
                            }

                            //cleanup single file
                            this._logger.LogInfo($"Cleanup extracted file " + extractedfilename + ".");
                            // This runs whether or not recognition succeeded, so an unrecognized
                            // file must be extracted again in a later run. After a Keil pass the
                            // extracted file has already been moved away, so Cleanup only logs
                            // that it is gone.
                            this._cleanupManager.Cleanup(file.ExtractedLocalFilepath);

                            // Keil returns a path in its result or error directory, which differs
                            // from the extracted path and is deleted separately; after a Keil
                            // timeout both paths are the same again.
                            if (!string.Equals(resultFilename, file.ExtractedLocalFilepath))
                            {
                                this._cleanupManager.CleanupOcrFile(resultFilename);
                            }
                        }

                        this._logger.LogInfo("Finishing Lucene-index.");
                        // This is called even when no file of the ID was recognized.
                        this._luceneClient.SchreibePaket();

                        if (recognized)
                        {
                            this._logger.LogInfo("Mark file as done.");
                            // Marking is per ID, not per file, and follows the written package: a
                            // single recognized file is enough to exclude the ID from later runs.
                            this._databaseAnalyser.SetFileIdAsDone(id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per ID keeps one failing ID from stopping the rest; the ID
                        // stays unmarked and is returned again by the next query.
                        this._logger.LogError(ex, $"Error during file {id}: {ex.Message}");

                        if (ex.InnerException != null)
                            this._logger.LogError(ex.InnerException, $"Innerexception: {ex.InnerException.Message}");
                    }
                }

                // Not reached when the outer block throws, because the catch below rethrows.
                this._basicsWrapperFactory.ReturnWrapper();
                this._logger.LogInfo($"Import-Job done.");
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                if (ex.InnerException != null)
                    this._logger.LogError(ex.InnerException, $"Innerexception: {ex.InnerException.Message}");

                // After logging, the exception is passed on to Quartz.
                throw;
            }
        }
    }
}
