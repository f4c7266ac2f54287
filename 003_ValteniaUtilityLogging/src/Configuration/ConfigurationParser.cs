using System.Collections.Generic;
using Newtonsoft.Json;

namespace Valtenia.Utility.Logging.Configuration;

/// <summary>
/// Reads the value of Vpms3Logging:Options, a JSON list of sink options.
/// </summary>
public class ConfigurationParser
{
    /// <summary>
    /// A missing or blank value gives one Console option; malformed JSON or an unknown LogType
    /// throws the serializer's exception.
    /// </summary>
    public IList<Vpms3LoggingOption> ParseOptions(string? options)
    {
        if (string.IsNullOrWhiteSpace(options))
        {
            return [new Vpms3LoggingOption { LogType = Vpms3LoggingType.Console }];
        }

        return JsonConvert.DeserializeObject<List<Vpms3LoggingOption>>(options)!;
    }
}
