/*
 * Wraps the archive service and item extractor types of the external archive assembly. The
 * constructor loads the assembly from the bin folder under the base path, creates one instance of
 * each type, and initializes the service from the import settings. Extraction passes that service
 * instance into the extractor's method by reflection. Dispose calls the service's own Dispose if
 * it has one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Settings;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

public class ArchivWrapper : BnWinWrapper
{
    private readonly Type _typeArchivSrv;
    private readonly Type _typeArchivExtractor;

    private readonly object _archivSrv;
    private readonly object _archivExtractor;

    public ArchivWrapper(ILogger logger, ImportSettings settings)
        : base(logger)
    {
        Logger.LogDebug("ArchivWrapper requests bnNetArchivsrv.dll");

        var asmArchivSrv = Assembly.LoadFrom(BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
        _typeArchivSrv = asmArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
        _typeArchivExtractor = asmArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

        // CreateInstance uses the parameterless constructors, and the service instance is shared
        // by every extraction call of this wrapper.
        _archivSrv = asmArchivSrv.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
        _archivExtractor = asmArchivSrv.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

        //declare types
        var paramTypes = new[] { typeof(string), typeof(string), typeof(bool), typeof(string).MakeByRefType() };

        //get method with input types
        var methodInfo = _typeArchivSrv.GetMethod("Init", paramTypes);

        //declare paramter-values
        var paramVals = new object[]
            { settings.BnWinDirectory, settings.LoginInfo, settings.BnWinEigeneGrunddaten, "extern" };

        //invoke method
        var result = methodInfo?.Invoke(_archivSrv, paramVals);
        // A null result covers both a missing Init with this signature and a null return. A false
        // result is only logged, and construction continues.
        if (result == null)
            throw new InvalidOperationException("ArchivSrv failed to initialize.");

        if (!(bool)result)
            logger.LogWarning("ArchivSrv is initialized but reported \"false\"");
    }

    public IEnumerable<Tuple<string, string>> ExtractFilesToTempDirectoryByArchivHeaderIdExtended(int itemId)
    {
        Logger.LogDebug($"ExtractFilesToTempDirectoryByArchivHeaderId({itemId})");

        //declare types
        var extractorFunction = _typeArchivExtractor.GetMethod("ExtractFilesToTempDirectoryByArchivHeaderIdExtended",
            new[] { _typeArchivSrv, typeof(int) });

        // The method is resolved on each call by its two parameter types, with the service type
        // first, so the initialized service instance can be passed in.
        if (extractorFunction == null)
            throw new InvalidOperationException(
                "Function \"ExtractFilesToTempDirectoryByArchivHeaderIdExtended\" was not found in ArchivSrv.");

        //declare paramter-values
        var paramVals = new object[] { _archivSrv, itemId };

        //invoke method
        var extractResult = extractorFunction.Invoke(_archivExtractor, paramVals);

        // The direct cast requires the extractor to return exactly List<Tuple<string, string>>;
        // any other type throws InvalidCastException.
        var extractedFiles = (List<Tuple<string, string>>)extractResult;

        Logger.LogInfo("Extracted: " + string.Join("; ", extractedFiles));

        return extractedFiles;
    }

    public override void Dispose()
    {
        var closeFunc = _typeArchivSrv.GetMethod("Dispose");
        closeFunc?.Invoke(_archivSrv, null);
    }
}
