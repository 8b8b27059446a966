/*
 * Gives access to a static OCR method of a type in the external archive service assembly, loaded
 * from the bin folder under the base path. The method is looked up and invoked through reflection.
 */
using System;
using System.Reflection;
using ALVEDOR.ArchivIndexerService.Logging;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

public class ArchivLuceneAdapterWrapper : BnWinWrapper
{
    private readonly Type _typeLucene;

    public ArchivLuceneAdapterWrapper(ILogger logger)
        : base(logger)
    {
        Logger.LogDebug("ArchivLuceneAdapterWrapper requests bnNetArchivsrv.dll");

        var asmArchivSrv = Assembly.LoadFrom(BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
        _typeLucene = asmArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsLucene");
    }

    /// <summary>
    /// Looks up the method by the exact signature (string, string, ref string, ref string) on every
    /// call and invokes it without a target, so it must be static. A missing method or a null
    /// result throws Exception.
    /// </summary>
    public bool GetOcrTextForFile(string filename, string extension, ref string ocrText, ref string exceptionText)
    {
        //declare types
        var paramTypes =
            new[]
            {
                typeof(string), typeof(string), typeof(string).MakeByRefType(),
                typeof(string).MakeByRefType()
            };

        //get method with input types
        var methodInfo = _typeLucene.GetMethod("ocrExtractDokument", paramTypes);

        //declare paramter-values
        var paramVals = new object[] { filename, extension, ocrText, exceptionText };

        //invoke method
        var result = methodInfo?.Invoke(null, paramVals) ?? throw new Exception("Invoking OCR-Methode failed.");

        // Reflection writes the callee's ref outputs back into the argument array, so the results
        // are read from slots 2 and 3, not from the locals.
        ocrText = (string)paramVals[2];
        exceptionText = (string)paramVals[3];

        return (bool)result;
    }

    public override void Dispose()
    {
        Logger.LogDebug("ArchivLuceneAdapterWrapper is disposed.");
    }
}
