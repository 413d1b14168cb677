/*
 * Collects error and warning messages in lists that start empty and cannot be replaced, alongside
 * four settable integer counters that start at zero.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Domain;

public class KlaviyoBulkUploadResult
{
    public IList<string> Errors { get; } = new List<string>();

    public IList<string> Warnings { get; } = new List<string>();

    public int Found { get; set; }

    public int Uploaded { get; set; }

    public int Failed { get; set; }

    public int InvalidEmails { get; set; }
}
