/*
 * Keeps one STA thread that runs queued test bodies in turn, so every window and WebView2 control
 * is created and pumped on the same thread, and tests are not run in parallel. OnUiThread queues a
 * body and blocks the caller until it finishes, then rethrows any exception with its original
 * stack. Inside a body, Pump and PumpUntil run the message loop by hand with Application.DoEvents.
 * Controls are found by walking the form's tree and matching texts, or positions beside or below
 * labels in a TableLayoutPanel.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using BrileVik.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileVik.Windows.Tests;

/// <summary>
/// The program's window as a user sees it: created and shown as Program does, found by its labels
/// and texts, driven on one UI thread and pumped with Application.DoEvents.
/// </summary>
internal sealed class TillWindow : IDisposable
{
    /// <summary>
    /// The static initializer starts the UI thread once per process, and it serves every test.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    public TillWindow()
    {
        Form = new MainForm();
        Form.Show();
        // Waits until the form has enabled the open button and filled the printer list.
        PumpUntil(() => OpenButton.Enabled && !string.IsNullOrEmpty(Printer.Text));
    }

    public MainForm Form { get; }

    public TextBox Server => FieldBesideLabel<TextBox>("Servidor");

    public TextBox User => FieldBesideLabel<TextBox>("Usuario");

    public TextBox Password => FieldBesideLabel<TextBox>("Contraseña");

    /// <summary>
    /// The printer list is the combo box holding the no-USB entry; it is not found by a label.
    /// </summary>
    public ComboBox Printer => Find<ComboBox>(x => x.Items.Contains("— No usar impresora Windows USB —"));

    public ComboBox ScalePort => FieldBelowLabel<ComboBox>("Puerto COM báscula");

    /// <summary>
    /// The data-bits list is the first combo box whose items include 7, and First throws if there
    /// is none.
    /// </summary>
    public ComboBox ScaleDataBits => Find<ComboBox>(x => x.Items.Contains("7"));

    public CheckBox EnableScale => Find<CheckBox>(x => x.Text == "Activar báscula por puerto serie");

    public CheckBox Tpv0TypeA => Find<CheckBox>(x => x.Text == "Protocolo TPV0 TYPE A");

    public Button OpenButton => ButtonWithText("Aceptar y acceder al TPV");

    public WebView2 WebView => Find<WebView2>(_ => true);

    public CoreWebView2 Page => WebView.CoreWebView2;

    /// <summary>
    /// Runs a test's body on the one thread that drives every window.
    /// </summary>
    public static void OnUiThread(Action body)
    {
        // The exception is captured so it can be rethrown on the calling thread with its original
        // stack.
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        // A body that hangs fails after two minutes instead of blocking the whole run.
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "El hilo de la interfaz no respondió.");
        failure?.Throw();
    }

    /// <summary>
    /// The condition is checked before each pump, so one that is already true returns at once;
    /// otherwise the Assert fails after timeoutMs, 10 seconds by default.
    /// </summary>
    public static void PumpUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Tiempo de espera agotado.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Pumps for a fixed time whatever the state, for steps where nothing observable marks
    /// completion.
    /// </summary>
    public static void Pump(int milliseconds)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public Button ButtonWithText(string text) => Find<Button>(x => x.Text == text);

    /// <summary>
    /// Only visible controls count, so hidden menus and messages read as absent.
    /// </summary>
    public bool ShowsText(string text) => Descendants(Form).Any(x => x.Text == text && x.Visible);

    /// <summary>
    /// Fills the login and presses the open button, then waits for the first page load.
    /// </summary>
    public void OpenTill(string server, string user = "", string password = "")
    {
        Server.Text = server;
        User.Text = user;
        Password.Text = password;
        OpenButton.PerformClick();
        // The view must be visible and have a source before this returns; a short pump then lets
        // the first-load handlers run.
        PumpUntil(() => WebView.Visible && WebView.Source is not null);
        Pump(100);
    }

    /// <summary>
    /// Plays the till page, or an iframe of it, posting a message, and returns the reply the host
    /// posts back to the page.
    /// </summary>
    public string PostFromPage(string json, bool fromFrame = false)
    {
        // Counting the replies first lets the new reply be read by index even when earlier replies
        // exist.
        var before = Page.PostedWebMessages.Count;
        var source = WebView.Source!.ToString();
        if (fromFrame)
        {
            Page.AddFrame().PostMessageFromPage(source, json);
        }
        else
        {
            Page.PostMessageFromPage(source, json);
        }

        // Waits up to 20 seconds, twice the default.
        PumpUntil(() => Page.PostedWebMessages.Count > before, 20000);
        return Page.PostedWebMessages[before];
    }

    public T Find<T>(Func<T, bool> match)
        where T : Control
    {
        // The walk is depth-first with each parent before its children, and First throws if
        // nothing matches.
        return Descendants(Form).OfType<T>().First(match);
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        // One pump lets the close and dispose messages be processed before the next test.
        Application.DoEvents();
    }

    private T FieldBesideLabel<T>(string label)
        where T : Control
    {
        var caption = Find<Label>(x => x.Text == label);
        var layout = (TableLayoutPanel)caption.Parent;
        // The field is the control in the next column of the label's row.
        return (T)layout.GetControlFromPosition(layout.GetColumn(caption) + 1, layout.GetRow(caption));
    }

    private T FieldBelowLabel<T>(string label)
        where T : Control
    {
        var caption = Find<Label>(x => x.Text == label);
        var layout = (TableLayoutPanel)caption.Parent;
        // Here the field sits in the label's column, one row below it.
        return (T)layout.GetControlFromPosition(layout.GetColumn(caption), layout.GetRow(caption) + 1);
    }

    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // Runs the queued actions one at a time, in the order they were added.
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true,
            Name = "UI"
        };
        // The apartment state must be set before Start; Windows Forms controls need a
        // single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
