/*
 * Names the two fiscal reports, and an extension tells whether a value is the Z report.
 */
namespace Brinevex.Pos.Core
{
    public enum FiscalReports
    {
        XReport,
        ZReport
    }

    public static class FiscalReportsExtensions
    {
        public static bool IsZReport(this FiscalReports report)
        {
            return report == FiscalReports.ZReport;
        }
    }
}
