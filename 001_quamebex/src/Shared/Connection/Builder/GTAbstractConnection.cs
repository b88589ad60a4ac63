/*
 * Wraps a SignalR hub connection that sends the API key header, reconnects with GTRetryPolicy and
 * starts itself in the background from the constructor. Each DoInvoke records itself as the
 * pending call before invoking and clears that record after success, so if the hub drops, the
 * Reconnected handler replays the call. CloseConnection sets a flag that ends the start loop and
 * then stops the hub.
 */
using Microsoft.AspNetCore.SignalR.Client;
using gardenor_control_service.Const;
using NLog;

namespace Shared.Connection.Builder;

public abstract class GTAbstractConnection
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public readonly HubConnection Connection;
    /// <summary>
    /// Holds a single slot, so only the most recent unfinished call is replayed after a reconnect.
    /// </summary>
    private Action _lastInvokeAction;
    private bool _closed;

    protected GTAbstractConnection(string endpoint, string baseUrl, string apiKey)
    {
        Connection = new HubConnectionBuilder().WithUrl(baseUrl + endpoint, options => { options.Headers.Add(GTSecurityConsts.ApiKeyHeaderName, apiKey); })
            .WithAutomaticReconnect(new GTRetryPolicy())
            .Build();
        Connection.Closed += Connection_Closed;
        Connection.Reconnecting += Connection_Reconnecting;
        Connection.Reconnected += Connection_Reconnected;
        // The start is not awaited, so the connection may still be connecting when the constructor
        // returns.
        _ = StartConnectionAsync();
    }

    /// <summary>
    /// Automatic reconnect does not cover the first start, so a failed start is logged and tried
    /// again after the retry policy's delay until it succeeds or the connection is closed.
    /// </summary>
    private async Task StartConnectionAsync()
    {
        while (!_closed)
        {
            try
            {
                await Connection.StartAsync().ConfigureAwait(true);
                return;
            }
            catch (Exception e)
            {
                Logger.Error("Connection could not be started. \nError: {0}", e.Message);
            }

            // A new policy instance is asked with a null context, so start attempts are spaced by
            // the fixed five-minute delay.
            await Task.Delay(new GTRetryPolicy().NextRetryDelay(null).Value).ConfigureAwait(true);
        }
    }

    private Task Connection_Closed(Exception arg)
    {
        Logger.Debug("connection closed {0}", arg);
        return Task.CompletedTask;
    }

    private Task Connection_Reconnected(string arg)
    {
        Logger.Debug("reconnected");
        _lastInvokeAction?.Invoke();
        return Task.CompletedTask;
    }

    private Task Connection_Reconnecting(Exception arg)
    {
        Logger.Debug("trying to reconnect");
        return Task.CompletedTask;
    }

    public void CloseConnection()
    {
        // The flag is set before stopping so that a pending start loop exits at its next check.
        _closed = true;
        Connection.StopAsync().ConfigureAwait(true);
    }

    public async void DoInvoke(string method)
    {
        try
        {
            // Set before the await, so a call that throws stays recorded and is sent again after
            // the next reconnect.
            _lastInvokeAction = () => DoInvoke(method);
            await Connection.InvokeAsync(method);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            // Errors only reach the Debug log; since the method is async void, callers cannot
            // observe failure.
            Logger.Debug(e);
        }
    }

    public async void DoInvoke(string method, object args1)
    {
        try
        {
            _lastInvokeAction = () => DoInvoke(method, args1);
            await Connection.InvokeAsync(method, args1);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }

    public async void DoInvoke(string method, object args1, object args2)
    {
        try
        {
            _lastInvokeAction = () => DoInvoke(method, args1, args2);
            await Connection.InvokeAsync(method, args1, args2);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }

    public async void DoInvoke(string method, object args1, object args2, object args3)
    {
        try
        {
            _lastInvokeAction = () => DoInvoke(method, args1, args2, args3);
            await Connection.InvokeAsync(method, args1, args2, args3);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }
}
