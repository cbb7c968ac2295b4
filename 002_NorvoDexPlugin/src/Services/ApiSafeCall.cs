/*
 * Runs an awaited API call and turns any exception it throws into a logged message and a false
 * result, so callers branch on a flag instead of catching. The generic overload also returns the
 * call's value, or default on failure. The Task overload reports only success or failure. Both
 * overloads log under the given context label so calls can be told apart.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using NorvoDex.Rhino.Utils;
using Refit;

namespace NorvoDex.Plugin.Services;

public static class ApiSafeCall
{
    /// <summary>
    /// Refit's ApiException is caught first, so HTTP status failures log the status code and
    /// response body before the broader network and catch-all handlers see them.
    /// </summary>
    public static async Task<(bool ok, T? data)> RunAsync<T>(
        Func<Task<T>> action,
        string context = "")
    {
        try
        {
            var data = await action().ConfigureAwait(false);
            return (true, data);
        }
        catch (ApiException apiEx)
        {
            Logger.Error($"[API ERROR] {context} => {(int)apiEx.StatusCode} {apiEx.StatusCode}\n{apiEx.Content}");
            return (false, default);
        }
        catch (TaskCanceledException)
        {
            // Any cancellation arrives as TaskCanceledException, so it is logged as a timeout
            // whatever caused it.
            Logger.Error($"[TIMEOUT] {context} => request took too long.");
            return (false, default);
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error($"[NETWORK ERROR] {context} => {httpEx.Message}");
            return (false, default);
        }
        catch (Exception ex)
        {
            Logger.Error($"[UNEXPECTED] {context} => {ex.Message}");
            return (false, default);
        }
    }

    public static async Task<bool> RunAsync(
        Func<Task> action,
        string context = "")
    {
        try
        {
            await action().ConfigureAwait(false);
            return true;
        }
        catch (ApiException apiEx)
        {
            // A 204 that arrives as an ApiException counts as success here, so a reply with no
            // body does not make the caller report failure.
            if (apiEx.StatusCode == HttpStatusCode.NoContent)
            {
                Logger.Error($"[NO CONTENT] {context} => 204 received, treated as success.");
                return true;
            }

            Logger.Error($"[API ERROR] {context} => {(int)apiEx.StatusCode} {apiEx.StatusCode}\n{apiEx.Content}");
            return false;
        }
        catch (TaskCanceledException)
        {
            Logger.Error($"[TIMEOUT] {context} => request took too long.");
            return false;
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error($"[NETWORK ERROR] {context} => {httpEx.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error($"[UNEXPECTED] {context} => {ex.Message}");
            return false;
        }
    }
}
