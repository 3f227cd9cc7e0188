using System.Linq;
using MiroRo.Core;
using MiroRo.Export;

namespace MiroRo.UI
{
    /// <summary>
    /// The toast after a theater export: that it went through (and how many warnings it left), or
    /// the first error that stopped it. Shown through the same host as <see cref="MessageToast"/>.
    /// </summary>
    public static class ExportToast
    {
        private const float SHOW_SECONDS = 5f;

        public static void Show(bool ok, ValidationReport report, bool snapshot)
        {
            int warnings = report?.Warnings.Count() ?? 0;
            string message;
            if (ok)
            {
                message = snapshot ? Loc.T("Exported, with a snapshot kept.") : Loc.T("Exported.");
                if (warnings > 0) message += " " + Loc.F("{0} warning(s) — the first: {1}", warnings, report.Warnings.First().message);
            }
            else
            {
                ValidationResult first = report?.Errors.FirstOrDefault();
                int errors = report?.Errors.Count() ?? 0;
                message = first == null
                    ? Loc.T("The export didn't go through.")
                    : errors > 1
                        ? Loc.F("Not exported: {0} (and {1} more)", first.message, errors - 1)
                        : Loc.F("Not exported: {0}", first.message);
            }
            MessageToast.Host().Present(message, SHOW_SECONDS,
                ok ? (warnings > 0 ? Palette.Warning.Standard : Palette.Success.Standard) : Palette.Error.Standard);
        }
    }
}
