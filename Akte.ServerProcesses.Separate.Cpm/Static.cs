using System.Reflection;

using log4net;

namespace Akte.ServerProcesses.Separate.Cpm;

/// <summary>
/// This class contains references to objects that apply to the whole Load.
/// </summary>
internal static class Static
{
    #region Internal Properties

    /// <summary>
    /// Gibt die Klasse Logger zurück.
    /// </summary>
    internal static ILog Log => LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    #endregion
}
