namespace Valtenia.Utility.Logging.Configuration;

/// <summary>
/// One sink of the Vpms3Logging:Options list; the file settings apply to File only.
/// </summary>
public class Vpms3LoggingOption
{
    public Vpms3LoggingType LogType { get; set; }

    public string? LogFilePath { get; set; }

    public long? MaxFileSizeInBytes { get; set; }

    public int? MaxFileCount { get; set; }
}
