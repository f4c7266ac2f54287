namespace Valtenia.Utility.Logging.Configuration;

/// <summary>
/// Where a configured sink writes.
/// </summary>
public enum Vpms3LoggingType
{
    Console,
    File
}
