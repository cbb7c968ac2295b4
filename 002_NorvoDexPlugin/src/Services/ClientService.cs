/*
 * Carries two plugin actions against the stability program's HTTP API. Both read the server base
 * URL from the Rhino document and build a Refit client for it. One sends the ship's stowage plan,
 * its covers and cargos, and on success shows the user a count summary. The other fetches tank
 * states for the ship's identifier and stores them back into the document. Each blocks on
 * ApiSafeCall, so API failures come back as false. The outer try catches errors from reading the
 * document, building the client, saving, or showing the notification.
 */
using NorvoDex.Core.Dto.StabilityDto;
using NorvoDex.Plugin.Clients;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using System;
using System.Collections.Generic;

namespace NorvoDex.Plugin.Services
{
    public sealed class ClientService : IClientService
    {
        private const string CheckStabilityTitle = "Check Stability";

        private readonly IDocumentService _documentService;
        private readonly IStabilityService _stabilityService;
        private readonly IUserNotificationService _userNotificationService;

        /// <summary>
        /// All three services are required; a null one fails construction at once instead of at
        /// first use.
        /// </summary>
        public ClientService(IDocumentService documentService, IStabilityService stabilityService, IUserNotificationService userNotificationService)
        {
            _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
            _stabilityService = stabilityService ?? throw new ArgumentNullException(nameof(stabilityService));
            _userNotificationService = userNotificationService ?? throw new ArgumentNullException(nameof(userNotificationService));
        }

        public bool CheckStabilityRequest(RhinoDoc doc)
        {
            try
            {
                // read from rhino doc
                var stabilityRequest = _stabilityService.GetShipStowagePlan(doc);
                // The plan and the URL are both read before any network call, so a problem in the
                // document goes to the outer catch without contacting the server.
                var baseUrl = _stabilityService.GetBaseUrl(doc);
                // log the number of returned covers & cargos
                Logger.Info($"Loco3 base URL {baseUrl} => Request check for {stabilityRequest.Covers.Count} covers, {stabilityRequest.Cargos.Count} cargos!");
                // create loco api client
                var api = ApiClientFactory.GetRefitClient<ILocoClientApi>(baseUrl);

                // If failed => return false
                if (!ApiSafeCall.RunAsync(
                        () => api.ImportStowagePlan(stabilityRequest),
                        "ImportStowagePlan")
                    .GetAwaiter().GetResult())
                    return false;

                // Reached only after the import succeeded. The call result is used as a bool, so
                // the Task overload is in play, and a 204 reply also lands here.
                _userNotificationService.ShowInfo(
                    BuildStabilitySummary(stabilityRequest.Covers, stabilityRequest.Cargos),
                    CheckStabilityTitle);
                // else => return true
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Check stability failed.", ex);
                return false;
            }
        }

        public bool SaveTankStates(RhinoDoc doc)
        {
            try
            {
                var baseUrl = _stabilityService.GetBaseUrl(doc);
                var shipIdentifier = _documentService.GetShipIdentifier(doc);

                var api = ApiClientFactory.GetRefitClient<ILocoClientApi>(baseUrl);

                // The generic overload returns the tank list along with an ok flag. Both are
                // checked, because a successful call may still yield null.
                var (ok, tanks) = ApiSafeCall.RunAsync(
                    () => api.GetTanksStateAsync(shipIdentifier),
                    "GetListTanks")
                    .GetAwaiter().GetResult();

                if (!ok || tanks is null)
                {
                    Logger.Error("Fetch failed or returned no data.");
                    return false;
                }

                // Save Tank states to document field
                _stabilityService.SaveTankStates(doc, tanks);

                Logger.Info($"Saved {tanks.Count} tanks to current document!");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Save tank states failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Splits covers into three counts by orientation. Anything not BULKHEAD or
        /// PANEL_LONGITUDINAL is counted as transverse. For example, BULKHEAD, PANEL_LONGITUDINAL
        /// and any third value give 1/1/1, and the three counts always add up to the total.
        /// </summary>
        private static string BuildStabilitySummary(
            IReadOnlyList<CoverDto> coverList,
            IReadOnlyList<CargoDto> cargoList)
        {
            var bulkheadCount = 0;
            var longitudinalCount = 0;
            var transverseCount = 0;

            foreach (var cover in coverList)
            {
                switch (cover.Orientation)
                {
                    case CoverOrientation.BULKHEAD:
                        bulkheadCount++;
                        break;
                    case CoverOrientation.PANEL_LONGITUDINAL:
                        longitudinalCount++;
                        break;
                    default:
                        transverseCount++;
                        break;
                }
            }

            return string.Join(
                Environment.NewLine,
                "Stability request sent successfully.",
                $"-Total covers: {coverList.Count}",
                $"\tBulkhead covers: {bulkheadCount}",
                $"\tLongitudinal covers: {longitudinalCount}",
                $"\tTransverse covers: {transverseCount}",
                $"-Total cargos: {cargoList.Count}",
                "Please check loco3 program for detail report!");
        }
    }
}
