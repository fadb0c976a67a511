/*
 * Parses command-line arguments of the form key=value into properties, matching keys
 * case-insensitively. The joined argument string is logged before parsing. Any exception during
 * parsing is logged and rethrown to the caller.
 */
using System;

namespace Akte.Business.RConnect.Processor;

class Arguments
{
    public string TraceFileName { get; set; }

    public Arguments(string[] args)
    {
        try
        {
            this.ParameterString = String.Join<string>(" ", args);

            Static.Protokolliere("ParameterString='" + this.ParameterString + "'");

            foreach (string arg in args)
            {
                // An argument without '=' makes param[1] throw IndexOutOfRangeException, which
                // reaches the catch below. For "psid=a=b" only "a" is kept. Unknown keys are
                // ignored, and a repeated key overwrites the earlier value.
                string[] param = arg.Split('=');
                var key = param[0].ToLower();
                var value = param[1];
                if (key == "tenantid") this.OrganizationId = value;
                // True only when the value is "msgprocess" in any letter case, for example
                // "action=MsgProcess".
                if (key == "action") this.MessageProcessor = value.ToLower() == "msgprocess";
                if (key == "psid") this.PsId = value;
                if (key == "tracefilename") this.TraceFileName = value;
            }
        }
        catch (Exception ex)
        {
            Static.Protokolliere(System.Diagnostics.TraceEventType.Error, $"Fehler im Konstruktor von {nameof(Arguments)}. Details={ex}");
            throw;
        }
    }

    public string PsId { get; private set; }

    /// <summary>
    /// Tenant Id
    /// </summary>
    public string OrganizationId { get; private set; }

    /// <summary>
    /// Verarbeitet die in der 'MsgGateway-Queue' befindlichen Nachrichten.
    /// </summary>
    public bool MessageProcessor { get; private set; }
    public string ParameterString { get; private set; }
}
