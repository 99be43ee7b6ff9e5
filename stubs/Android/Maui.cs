// Stands in for MAUI's Android platform layer, which the plain net10.0 MAUI package lacks: Platform.AppContext and
// Platform.CurrentActivity (C# 14 static extension members), a secure storage kept in a JSON file in the device's
// data folder, the display (from the device's metrics) and a dispatcher on the device's UI thread. Device.Boot
// installs them (SecureStorage and DeviceDisplay only have internal setters, so those are called by reflection).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using AndroidHost;

/// <summary>
/// In the global namespace so that every file sees the members: extension members are found through the namespaces in
/// scope, and MAUIUtils.cs names Platform only through an alias, without importing Microsoft.Maui.ApplicationModel.
/// </summary>
public static class AndroidPlatformExtensions
{
    extension(Microsoft.Maui.ApplicationModel.Platform)
    {
        /// <summary>The device's application context (null before boot).</summary>
        public static global::Android.Content.Context AppContext => global::AndroidHost.Device.Current?.Application;
        /// <summary>The topmost activity of the app (null when none).</summary>
        public static global::Android.App.Activity CurrentActivity => global::AndroidHost.Device.Current?.CurrentActivity;
    }
}

namespace AndroidHost
{
    internal static class MauiPlatform
    {
        internal static void Install(Device device)
        {
            Invoke(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(device.Settings.DataFolder, "secure_storage.json")));
            Invoke(typeof(DeviceDisplay), "SetCurrent", new Display(device));
            DispatcherProvider.SetCurrent(new UiDispatcherProvider(new UiDispatcher(device)));
        }

        static void Invoke(Type type, string method, object arg)
            => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new[] { arg });
    }

    /// <summary>Key/value strings in one JSON file, rewritten on each change.</summary>
    internal sealed class FileSecureStorage : ISecureStorage
    {
        readonly string path;
        readonly object gate = new object();
        public FileSecureStorage(string path) { this.path = path; }

        Dictionary<string, string> Load() => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        void Save(Dictionary<string, string> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));
        static void Check(string key) { if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key)); }

        public Task<string> GetAsync(string key)
        {
            Check(key);
            lock (gate) return Task.FromResult(Load().TryGetValue(key, out var v) ? v : null);
        }

        public Task SetAsync(string key, string value)
        {
            Check(key);
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (gate) { var all = Load(); all[key] = value; Save(all); }
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            Check(key);
            lock (gate) { var all = Load(); if (!all.Remove(key)) return false; Save(all); return true; }
        }

        public void RemoveAll() { lock (gate) Save(new Dictionary<string, string>()); }
    }

    internal sealed class Display : IDeviceDisplay
    {
        readonly Device device;
        public Display(Device device) { this.device = device; }
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo
        {
            get
            {
                var s = device.Settings;
                return new DisplayInfo(s.WidthPixels, s.HeightPixels, s.Density,
                    s.HeightPixels >= s.WidthPixels ? DisplayOrientation.Portrait : DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60f);
            }
        }
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    /// <summary>The UI dispatcher is handed to every thread, so background code can dispatch to the UI thread.</summary>
    internal sealed class UiDispatcherProvider : IDispatcherProvider
    {
        readonly IDispatcher dispatcher;
        public UiDispatcherProvider(IDispatcher dispatcher) { this.dispatcher = dispatcher; }
        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    internal sealed class UiDispatcher : IDispatcher
    {
        readonly Device device;
        public UiDispatcher(Device device) { this.device = device; }
        public bool IsDispatchRequired => !device.IsUiThread;
        public bool Dispatch(Action action) { device.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { device.PostDelayed(action, delay); return true; }
        public IDispatcherTimer CreateTimer() => new UiTimer(device);
    }

    internal sealed class UiTimer : IDispatcherTimer
    {
        readonly Device device;
        Timer timer;
        public UiTimer(Device device) { this.device = device; }
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => device.Post(() =>
            {
                if (timer == null) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop() { timer?.Dispose(); timer = null; }
    }
}
