/*
 * Queues certificate decisions for one browser window and shows them one dialog at a time. A
 * request holds one certificate and every completion waiting on it, and Finish runs them all once,
 * after its OnFinish hook. Enqueue sets that hook to drop the request, close its dialog if it is
 * the active one, and post PresentNext. PresentNext shows the first still-pending request, or
 * cancels it when no owner window is available. A request also cancels itself when its timeout
 * runs out.
 */
namespace EvviRio;

using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>One certificate decision and every WebView request waiting on it.</summary>
public sealed class BrowserCertificateRequest
{
    public BrowserCertificate Certificate { get; }
    public BrowserCertificate Previous { get; }
    public string Context { get; }
    public bool IsPending => _completions.Count > 0;

    readonly List<Action<Decision>> _completions = [];

    public BrowserCertificateRequest(BrowserCertificate certificate, BrowserCertificate previous, string context,
        Action<Decision> completion, double timeout = 120.0)
    {
        Certificate = certificate;
        Previous = previous;
        Context = context;
        _completions.Add(completion);
        // The timeout always calls Finish, but if a decision came first IsPending is false and
        // nothing happens.
        Ui.After(timeout, () => Finish(Decision.Cancel));
    }

    public void AddCompletion(Action<Decision> completion)
    {
        // A completion added after the decision gets Cancel, not the earlier choice.
        if (!IsPending) { completion(Decision.Cancel); return; }
        _completions.Add(completion);
    }

    public void Finish(Decision decision)
    {
        if (!IsPending) return;
        // Copying and clearing before anything runs means a completion or cleanup that calls
        // Finish again sees the request as done.
        var completions = _completions.ToArray();
        _completions.Clear();
        var cleanup = OnFinish;
        OnFinish = null;
        cleanup?.Invoke();
        // Rechecked at decision time, so a certificate no longer current turns any choice into
        // Cancel.
        Decision actual = Certificate.IsCurrent() ? decision : Decision.Cancel;
        foreach (var completion in completions)
            try { completion(actual); }
            catch (Exception ex) { ControlServer.LogLine("[certificate] completion: " + ex.Message); }
    }

    public enum Decision { Once, Remember, Cancel }
    public Action OnFinish;
}

/// <summary>FIFO owner for certificate decisions in one browser window.</summary>
public sealed class BrowserCertificatePrompts
{
    readonly List<BrowserCertificateRequest> _queue = [];
    BrowserCertificateRequest _active;
    Form _dialog;

    /// <summary>The window that owns the current dialog, if one is selected at decision time.</summary>
    public Func<Form> Window = () => null;

    public void Enqueue(BrowserCertificateRequest request)
    {
        _queue.Add(request);
        // This replaces any OnFinish the request had before.
        request.OnFinish = () =>
        {
            _queue.Remove(request);
            if (_active == request)
            {
                var dialog = _dialog;
                _dialog = null;
                _active = null;
                try { if (dialog != null && !dialog.IsDisposed) dialog.Close(); } catch { }
            }
            // Posting lets the next dialog open after the current Finish returns.
            Ui.Post(PresentNext);
        };
        PresentNext();
    }

    void PresentNext()
    {
        if (_active != null) return;
        _queue.RemoveAll(q => !q.IsPending);
        var request = _queue.FirstOrDefault();
        if (request == null) return;
        var owner = Window();
        // With no usable window the request is cancelled, and its OnFinish posts PresentNext again
        // for the next one.
        if (owner == null || owner.IsDisposed) { request.Finish(BrowserCertificateRequest.Decision.Cancel); return; }
        _active = request;
        _dialog = Dialogs.WebsiteCertificate(owner, request.Certificate, request.Previous, request.Context, request.Finish);
        Ui.RequestAttention(owner);
    }
}
