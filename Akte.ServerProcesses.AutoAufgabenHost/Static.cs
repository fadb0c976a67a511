/*
 * Holds the parent process ID from the first argument and gives access to the log4net logger.
 */
using System.Reflection;

namespace Akte.ServerProcesses.AutoAufgabenHost
{
 static class Static
 {
  internal static int ProcessId
  {
   get;
   set;
  }

  internal static log4net.ILog Log
  {
   get
   {
    return log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
   }
  }
 }
}
