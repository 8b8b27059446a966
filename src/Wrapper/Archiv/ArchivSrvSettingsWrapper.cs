/*
 * Reads whether full-text OCR is enabled from archive settings stored as XML in the base data
 * database. It deserializes them into the settings type of the external archive assembly and reads
 * its VolltextOCR field. Once an answer is known it is reused by this instance. An exception
 * leaves the cache empty, so the next call reads the settings again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using ALVEDOR.ArchivIndexerService.WflowJobs;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

public class ArchivSrvSettingsWrapper : BnWinWrapper
{
    private readonly BasicsWrapperFactory _basicsWrapperFactory;

    private readonly ConnectionstringBuilder _connstringBuilder;

    private readonly Type _typeSettings;

    /// <summary>
    /// Null until the first completed read; afterwards it holds the result, including false when no
    /// settings row exists.
    /// </summary>
    private bool? _ocrEnabled;

    public ArchivSrvSettingsWrapper(ILogger logger, BasicsWrapperFactory basicsWrapperFactory, ConnectionstringBuilder connstringBuilder)
        : base(logger)
    {
        Logger.LogDebug("ArchivSrvSettingsWrapper requests bnNetArchivsrv.dll");

        var asmArchivSrv = Assembly.LoadFrom(BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
        _typeSettings = asmArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsSettings");

        _basicsWrapperFactory = basicsWrapperFactory;
        _connstringBuilder = connstringBuilder;
    }

    public bool GetOcrRecognitionEnabled()
    {
        if (_ocrEnabled.HasValue)
            return _ocrEnabled.Value;

        //Get Connection-Info
        var basicsWrapper = _basicsWrapperFactory.RequestWrapper();

        var connstring = basicsWrapper.GetDbConnectionstring(BasicsWrapper.DbArt.Grunddaten);
        Logger.LogDebug("GrdData-Connectioninfo by bnWin: " + ConnectionstringBuilder.HidePassword(connstring) + " ");

        if (!connstring.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException("Grddaten-Database is no Sql-database!");

        connstring = _connstringBuilder.GetConnectionstring(connstring);

        string archivSettings;

        using (var connection = new System.Data.SqlClient.SqlConnection(connstring))
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // Only the first row with this key is read; GetString throws if GrdInhalt is null.
                command.CommandText = "select GrdInhalt from GrdFelde where GrdNummer = 'bnNetArchiv';";

                var reader = command.ExecuteReader();

                if (!reader.HasRows || !reader.Read())
                {
                    Logger.LogWarning("Archiv settings not set up. Ocr-Recognition disabled!");

                    _ocrEnabled = false;
                    return _ocrEnabled.Value;
                }

                archivSettings = reader.GetString(0);
            }
        }

        Logger.LogDebug("Archiv settings:\r\n" + archivSettings);

        // Disposing the writer also closes settingsStream. ToArray still works on a closed
        // MemoryStream, so its bytes are copied into a fresh stream for the serializer.
        using (var settingsStream = new MemoryStream())
        {
            using (var sw = new StreamWriter(settingsStream))
            {
                sw.BaseStream.Seek(0, SeekOrigin.End);
                sw.WriteLine(archivSettings);
            }

            var ser = new XmlSerializer(_typeSettings);
            var settingObj = ser.Deserialize(new MemoryStream(settingsStream.ToArray()));

            Logger.LogDebug("Archiv settings are deserialized.");

            // VolltextOCR must be a public instance field of type int, because unboxing with (int)
            // fails for any other type; a missing field leaves field null and GetValue throws.
            var field = _typeSettings.GetField("VolltextOCR");
            var value = field.GetValue(settingObj);

            var ocrRecognitionValue = (int)value;
            Logger.LogDebug($"Archiv settings for Ocr-Recognistion: {ocrRecognitionValue}");
            // Any value above zero enables OCR: 0 gives false, while 1 or 2 give true.
            _ocrEnabled = ocrRecognitionValue > 0;
        }

        Logger.LogDebug($"Ocr-Recognistion is enabled: {_ocrEnabled.Value}");
        return _ocrEnabled.Value;
    }

    public override void Dispose()
    {
        Logger.LogDebug("ArchivSrvSettingsWrapper is disposed.");
    }
}
