/*
 * Builds one fixed WeighmentSlipData for the printer test, with invented vehicle, party and
 * product values and one test-prefixed code shared by entry pass, weighing number and QR. Only the
 * stage changes the weights: a WbOut sample carries both tare and gross, and any other stage
 * carries a tare alone, with a zero gross and no gross time.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// The made-up slip that the printer test prints. Its codes start with the test-print prefix, so
/// a lane that scans the printed QR ignores it.
/// </summary>
public static class SampleSlipData
{
    public static WeighmentSlipData For(PrintDocType docType, PrintTransactionFlow flow, PrintStage stage, string companyName)
    {
        // One clock reading keeps the tare, gross and print times in step, with the tare 40
        // minutes before the gross.
        var now = DateTime.Now;
        var code = ScanTap.TestPrintPrefix + "0001";
        // Only WbOut counts as the second weighing; every other stage is treated as a first.
        var secondWeigh = stage == PrintStage.WbOut;
        return new WeighmentSlipData
        {
            CompanyName = companyName,
            EntryPassCode = code,
            WeighingNumber = code,
            QrEncryptedWeighingNo = code,
            DocNo = "DO-SAMPLE-0001",
            DeliveryNo = "SJ-SAMPLE-0001",
            TruckContainerNo = "B 1234 XY",
            Transporter = "Sample Transport",
            DriverName = "Sample Driver",
            ItemProduct = "Sample Product",
            CargoOwner = "Sample Customer",
            Warehouse = "WH-SAMPLE",
            Stage = stage,
            TransactionFlow = flow,
            TareWeightKg = 14_000m,
            TareWeightAt = now.AddMinutes(-40),
            GrossWeightKg = secondWeigh ? 39_500m : 0m,
            GrossWeightAt = secondWeigh ? now : null,
            PrintedAt = now.ToUniversalTime(),
            Detach = new DetachSlipInfo(),
        };
    }
}
