/*
 * Builds one WeighmentViewModel for each bridge lane. It combines that bridge's own config, scale,
 * gate, sensors and scanner with dependencies shared by every lane. Each call creates a new
 * PrinterRouter and new line-scoped wrappers around the shared notification and dialog services.
 * The API client, session, activity, plate-attempt and sensor-stream services are passed through
 * as they are.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection
{
    public static partial class CoreServiceRegistration
    {
        private sealed partial class BridgeTabsDependencies
        {
            /// <summary>
            /// Passed to every lane without a line-scoped wrapper, unlike the plate-bypass, tare
            /// and supervisor dialog services.
            /// </summary>
            public IAllocationLimitDialogService allocationLimit;

            /// <summary>
            /// One lane: the bridge's own devices and print rules, with the dialogs and messages
            /// scoped to the bridge's name so they name the lane they came from.
            /// </summary>
            public WeighmentViewModel CreateWeighmentViewModel(BridgeInstance bridge)
            {
                var config = bridge.Config;
                // The bridge name is the scope key for every line-scoped wrapper below, so it is
                // what tells the lanes' messages apart.
                var lineName = config.BridgeName;
                // The arguments are positional and must follow the WeighmentViewModel
                // constructor's order. When the shared supervisor service is null, the lane gets
                // null rather than a wrapper.
                return new WeighmentViewModel(
                    config,
                    bridge.Scale,
                    api,
                    bridge.Gate,
                    new LineScopedNotificationService(notification, lineName),
                    uiThread,
                    bridge.LineSensor,
                    bridge.Scanner,
                    new PrinterRouter(config, printerFactory, logFactory.CreateLogger<PrinterRouter>(), companyName),
                    new LineScopedPlateBypassDialogService(plateBypass, lineName),
                    plateAttempts,
                    new LineScopedTareApprovalDialogService(tareApproval, lineName),
                    activity,
                    session,
                    supervisor is null ? null : new LineScopedSupervisorApprovalDialogService(supervisor, lineName),
                    allocationLimit,
                    bridge.StabilitySensor,
                    appSettings.WeighStageSelection,
                    siteGateAreas,
                    sensorStream);
            }
        }
    }
}
