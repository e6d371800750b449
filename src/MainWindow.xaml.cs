/*
 * Opens the serial port the operator picks and feeds what the receiver sends through PacketDecoder
 * and LinkTracker, writing decoded packets, link changes and command replies into one timestamped
 * log. Reads happen on the port's event thread, and each chunk is handed to the UI thread with
 * Dispatcher.InvokeAsync, so the decoder, the tracker and the controls are only touched there.
 * Connect starts a new decoder and tracker for each session, and EndSession closes the port and
 * logs the tracker's summary. Two one-second timers run beside this: one warns when status frames
 * stop arriving, the other collects the reply to an FW? query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace QuanoRio;

/// <summary>
/// The operator's only screen: joins the receiver's serial port to PacketDecoder and
/// LinkTracker and writes what they report into one log.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Queries whose replies PacketDecoder.ExplainText knows.</summary>
    private static readonly string[] Queries = { "FW?", "txid?", "judge?", "showID?", "hitthresh?", "group?" };

    /// <summary>
    /// Runs CheckSilence once a second while connected: it is started in Connect and stopped in
    /// EndSession.
    /// </summary>
    private readonly DispatcherTimer silenceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Fires once in practice: ShowFirmware stops it on its first tick, one second after the latest
    /// FW? was sent.
    /// </summary>
    private readonly DispatcherTimer firmwareTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// One status line per athlete name. A newer status for the same name replaces its line, and
    /// the panel lists them in key order.
    /// </summary>
    private readonly SortedDictionary<string, string> statusLines = new();
    /// <summary>
    /// Null means disconnected, and the connect button toggles on this.
    /// </summary>
    private SerialPort? port;
    private PacketDecoder decoder = new();
    private LinkTracker tracker = new();
    /// <summary>
    /// Identical judge frames are logged only once because each new one is compared with this.
    /// </summary>
    private string? lastJudge;
    /// <summary>
    /// Last StatusFrames value seen. A change means new status frames arrived.
    /// </summary>
    private int seenFrames;
    /// <summary>
    /// Time of the last new status frame, or of Connect until the first frame arrives.
    /// </summary>
    private DateTime lastStatus;
    /// <summary>
    /// Keeps the silence warning to one per gap. OnChunk clears it when frames resume.
    /// </summary>
    private bool silenceWarned;
    /// <summary>
    /// Non-null only between sending FW? and the firmware timer's tick; TextPacket lines are
    /// collected here meanwhile.
    /// </summary>
    private StringBuilder? firmwareReply;

    public MainWindow()
    {
        InitializeComponent();
        CommandBox.ItemsSource = Queries;
        FillPorts();
        // The timers are wired here but only start in Connect and SendButton_Click.
        silenceTimer.Tick += (_, _) => CheckSilence();
        firmwareTimer.Tick += (_, _) => ShowFirmware();
    }

    private void FillPorts()
    {
        // Keeps the operator's choice across the refresh, since replacing ItemsSource clears the
        // selection.
        object chosen = PortBox.SelectedItem;
        PortBox.ItemsSource = SerialPort.GetPortNames();
        PortBox.SelectedItem = chosen;
    }

    /// <summary>
    /// The list is rebuilt on every opening, so ports plugged in after start-up appear.
    /// </summary>
    private void PortBox_DropDownOpened(object? sender, EventArgs e) => FillPorts();

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (port == null) Connect();
        else EndSession();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (port != null) EndSession();
    }

    private void Connect()
    {
        // With no port selected nothing is opened and the session state is left as it was.
        if (PortBox.SelectedItem is not string name) { Log("Önce bir port seçin."); return; }
        // Latin1 maps each byte to one char, so the frame control bytes and any other byte reach
        // the decoder as they were sent.
        var p = new SerialPort(name, Gen3Protocol.BaudRate) { Encoding = Encoding.Latin1 };
        try
        {
            p.Open();
        }
        catch (Exception ex)
        {
            // On failure the port is disposed and `port` stays null, so the window remains
            // disconnected.
            p.Dispose();
            Log($"{name} açılamadı: {ex.Message}");
            return;
        }
        port = p;
        // New decoder and tracker, so fragments, counts and states from an earlier session don't
        // carry over.
        decoder = new PacketDecoder();
        tracker = new LinkTracker();
        statusLines.Clear();
        StatusText.Text = "";
        lastJudge = null;
        seenFrames = 0;
        lastStatus = DateTime.Now;
        silenceWarned = false;
        // The handler is attached only after the reset, so no chunk reaches the previous session's
        // decoder.
        p.DataReceived += Port_DataReceived;
        silenceTimer.Start();
        ConnectButton.Content = "Kes";
        Log($"{name} açıldı ({Gen3Protocol.BaudRate} baud).");
    }

    private void EndSession()
    {
        // Stopping the timer first prevents a silence warning after the port is closed.
        silenceTimer.Stop();
        // EndSession is only called when port is non-null.
        port!.Close();
        port = null;
        ConnectButton.Content = "Bağlan";
        Log("Bağlantı kesildi.");
        // The summary is skipped when no athlete status came in during the session.
        if (!tracker.HasData) return;
        Log("Oturum özeti:");
        foreach (var line in tracker.Summary()) Log(line);
    }

    /// <summary>
    /// Runs on a SerialPort worker thread, so it only reads and hands the text to the UI thread.
    /// </summary>
    private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        string chunk;
        // The port may have been closed by Kes while this event was on its way.
        try { chunk = ((SerialPort)sender).ReadExisting(); }
        catch (InvalidOperationException) { return; }
        // Operations queued at the same priority run in order, so chunks reach the decoder in the
        // order they were read.
        Dispatcher.InvokeAsync(() => OnChunk(chunk));
    }

    private void OnChunk(string chunk)
    {
        // Chunks queued before a disconnect can still arrive afterwards, and they are dropped
        // here.
        if (port == null) return;
        foreach (var packet in decoder.Feed(chunk)) Show(packet);
        // For example, if StatusFrames goes from 4 to 5, the silence clock restarts from now and a
        // later gap can warn again.
        if (decoder.StatusFrames != seenFrames)
        {
            seenFrames = decoder.StatusFrames;
            lastStatus = DateTime.Now;
            silenceWarned = false;
        }
        FramesText.Text = $"Durum paketi: {decoder.StatusFrames}";
    }

    private void Show(Packet packet)
    {
        switch (packet)
        {
            case AthleteStatus s:
                // The tracker returns lines only when something changed, so a steady link logs
                // nothing.
                foreach (var line in tracker.Update(s)) Log(line);
                statusLines[s.Name] = $"{s.Name}: verici gövde {Mark(!s.BodyOffline)} kafa {Mark(!s.HeadOffline)}"
                    + $" | sensör gövde {Mark(s.BodySensorOk)} kafa {Mark(s.HeadSensorOk)}"
                    + $" | pil gövde {Mark(s.BodyBatteryOk)} kafa {Mark(s.HeadBatteryOk)}";
                StatusText.Text = string.Join(Environment.NewLine, statusLines.Values);
                break;
            case JudgeStatus j:
                // lastJudge starts as null, so the first judge frame of a session is always
                // logged.
                if (j.Values != lastJudge) Log($"Hakem durumu: {j.Values}");
                lastJudge = j.Values;
                break;
            case HitPacket h:
                Log($"Vuruş: {(h.Blue ? "Mavi" : "Kırmızı")} {h.Group}. sporcu, {h.Kind}, değer {h.Value}"
                    + (h.ContactTime is int t ? $", temas süresi {t}" : ""));
                break;
            case JudgeHitPacket jh:
                Log($"Hakem {jh.Judge}: {jh.Meaning}");
                break;
            case TextPacket tp:
                // Outside the FW? window firmwareReply is null, and the line is only logged.
                firmwareReply?.AppendLine(tp.Text);
                string? meaning = PacketDecoder.ExplainText(tp.Text);
                // Both null and an empty explanation log the raw text alone.
                Log(string.IsNullOrEmpty(meaning) ? tp.Text : $"{tp.Text}  → {meaning}");
                break;
        }
    }

    private static string Mark(bool ok) => ok ? "✓" : "✗";

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        string command = CommandBox.Text.Trim();
        if (port == null) { Log("Bağlı değil: önce Bağlan'a basın."); return; }
        if (command.Length == 0) { Log("Gönderilecek komut boş."); return; }
        // Each command goes out with a CR LF terminator.
        port.Write(command + "\r\n");
        Log("Gönderildi: " + command);
        // Only the exact text FW? (after trimming, case-sensitive) opens the firmware window.
        if (command != "FW?") return;
        // Text lines of the next second are the reply that ShowFirmware classifies.
        firmwareReply = new StringBuilder();
        // Restarting the timer means a repeated FW? gets a full second, and the new builder drops
        // lines collected for the earlier query.
        firmwareTimer.Stop();
        firmwareTimer.Start();
    }

    private void ShowFirmware()
    {
        firmwareTimer.Stop();
        // fw is empty when there was no reply, and then only the kind is shown.
        string kind = Gen3Protocol.ClassifyFirmware(firmwareReply!.ToString(), out string fw);
        firmwareReply = null;
        Log($"Alıcı yazılımı: {kind}" + (fw.Length > 0 ? $" ({fw})" : ""));
    }

    private void CheckSilence()
    {
        // Warns once MaxSilenceMs has passed since lastStatus, and stays silent until OnChunk sees
        // a new frame.
        if (silenceWarned || (DateTime.Now - lastStatus).TotalMilliseconds < Gen3Protocol.MaxSilenceMs) return;
        silenceWarned = true;
        // Integer division shows the limit in whole seconds, truncated.
        Log($"⚠ {Gen3Protocol.MaxSilenceMs / 1000} sn'dir durum paketi gelmiyor: push kapalı ya da bağlantı veya alıcı ölü.");
    }

    private void Log(string line)
    {
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }
}
