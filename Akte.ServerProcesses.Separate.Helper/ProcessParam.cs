/*
 * Parses the command line into process parameters. The first argument must be a numeric parent
 * process id. Each later argument of the form key=value sets the property its key names, with keys
 * compared in lower case. Unknown keys, empty arguments and arguments without '=' are ignored, and
 * a later valid value for a repeated key replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Akte.ServerProcesses.Separate.Helper
{
    public class ProcessParam
    {
        public ProcessParam(string[] args)
        {
            this.MandantId = 0;
            this.MitarbeiterId = 0;

            // A missing or non-numeric first argument throws ArgumentException before any other
            // argument is read.
            if (args.Length == 0)
                throw new ArgumentException("Fehlende ParentProcessId");

            if (!int.TryParse(args[0], out var prozessId))
                throw new ArgumentException("ParentProcessId ist nicht numerisch");

            this.ProcessId = prozessId;

            for (var i = 1; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrEmpty(arg)) continue;

                // Only the text between the first and second '=' is used as the value.
                var argSplitted = arg.Split('=');
                if (argSplitted.Length <= 1) continue;

                switch (argSplitted[0].ToLower())
                {
                    case "mitarbeiterid":
                        if (int.TryParse(argSplitted[1], out var mitarbeiterId))
                            this.MitarbeiterId = mitarbeiterId;
                        break;
                    case "isaspmandant":
                        if (bool.TryParse(argSplitted[1], out var isAspMandant))
                            this.IsAspMandant = isAspMandant;
                        break;
                    case "mandant":
						string mandantData = argSplitted[1].ToLower();
                        // Each mandant argument starts a new list, so only the last one counts;
                        // without any mandant argument, MandantIds stays null.
                        MandantIds = new List<int>();

						// Here continue moves on to the next argument, leaving the list empty and
						// MandantId unchanged.
						if (String.IsNullOrEmpty(mandantData))
							continue;

                        string[] mandantIds = mandantData.Split(',');
						for (int x = 0; x < mandantIds.Length; x++)
                        {
                            // Non-numeric entries are skipped: "mandant=5,x,7" gives MandantIds
                            // [5, 7] and MandantId 5.
                            if (int.TryParse(mandantIds[x], out var mandantId))
                            {
                                this.MandantIds.Add(mandantId);
                            }
                        }

						if (MandantIds.Any())
                            this.MandantId = MandantIds[0];

						break; 
					case "crypted":
						this.Crypted = argSplitted[1];
						break;
				}
            }
		}

		public int ProcessId { get; private set; }

		public int MitarbeiterId { get; private set; }

		public bool IsAspMandant { get; private set; }

		[Obsolete]
		public int MandantId { get; private set; }

		public string Crypted { get; private set; }

		public List<int> MandantIds { get; private set; }
	}
}
