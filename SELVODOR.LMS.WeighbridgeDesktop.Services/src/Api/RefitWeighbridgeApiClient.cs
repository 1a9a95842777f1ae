/*
 * Holds the Refit client and logger shared by all parts of this class, plus the helpers that turn
 * an LmsResponse envelope into a result. Each helper first calls ThrowIfFailure, which logs a
 * warning and throws LmsApiException with the correlation id, code and messages when Meta.Status
 * is false. After that, Unwrap demands a record, UnwrapNullable allows none and UnwrapList falls
 * back to an empty list.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using Microsoft.Extensions.Logging;

public sealed partial class RefitWeighbridgeApiClient : IWeighbridgeApiClient
{
    private readonly IWeighbridgeRefitClient _refit;
    private readonly ILogger<RefitWeighbridgeApiClient> _logger;

    public RefitWeighbridgeApiClient(IWeighbridgeRefitClient refit, ILogger<RefitWeighbridgeApiClient> logger)
    {
        _refit = refit;
        _logger = logger;
    }

    private T Unwrap<T>(LmsResponse<T> envelope)
    {
        ThrowIfFailure(envelope.Meta);
        // A success with no record is logged as an error with its correlation id and raised as
        // InvalidOperationException, not LmsApiException, so callers must catch both types to
        // handle every failure.
        if (envelope.Data is null || envelope.Data.Record is null)
        {
            _logger.LogError("API returned Status=true but Data.Record is null [{CorrelationId}] Code={Code}",
                envelope.Meta.CorrelationId, envelope.Meta.Code);
            throw new InvalidOperationException("The server returned an empty response. Please try again, or contact IT if it keeps happening.");
        }

        return envelope.Data.Record;
    }

    private T? UnwrapNullable<T>(LmsResponse<T> envelope) where T : class
    {
        ThrowIfFailure(envelope.Meta);
        return envelope.Data is null ? null : envelope.Data.Record;
    }

    private List<T> UnwrapList<T>(LmsResponse<T> envelope)
    {
        ThrowIfFailure(envelope.Meta);
        return envelope.Data?.Records?.ToList() ?? new List<T>();
    }

    private void ThrowIfFailure(ApiMeta meta)
    {
        if (meta.Status)
        {
            return;
        }

        _logger.LogWarning("API failure [{CorrelationId}] Code={Code} Message={Message}",
            meta.CorrelationId, meta.Code, meta.Message);
        throw new LmsApiException(meta.CorrelationId, meta.Code, meta.Message, meta.ExceptionMessage);
    }
}
