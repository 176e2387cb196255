/*
 * Tracks daily water intake against a goal kept in the shared settings, with a history keyed by
 * invariant yyyy-MM-dd dates and pruned to the last 30 days. Each change first calls EnsureToday
 * so that a new date starts from its history entry, then saves settings and raises Updated. A
 * one-minute DispatcherTimer calls CheckReminder, which raises ReminderDue once the configured
 * interval has passed since both the last drink and the last reminder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Meldevio.Infrastructure;

namespace Meldevio.Services;

/// <summary>
/// One day's intake for the weekly chart. Ratio is clamped to 0–1 and is 0 for a goal of zero or
/// less, so 3000 ml against a 2000 ml goal gives 1.
/// </summary>
public sealed record WaterDay(DateTime Date, int Milliliters, int Goal)
{
    public double Ratio => Goal > 0 ? Math.Clamp((double)Milliliters / Goal, 0.0, 1.0) : 0;

    public bool IsToday => Date.Date == DateTime.Today;

    /// <summary>
    /// Short Indonesian weekday names; Sunday falls through to the default arm.
    /// </summary>
    public string Label => Date.DayOfWeek switch
    {
        DayOfWeek.Monday => "Sen",
        DayOfWeek.Tuesday => "Sel",
        DayOfWeek.Wednesday => "Rab",
        DayOfWeek.Thursday => "Kam",
        DayOfWeek.Friday => "Jum",
        DayOfWeek.Saturday => "Sab",
        _ => "Min",
    };

    public string Tooltip => $"{Date:dd MMM}: {Milliliters} ml";
}

public sealed class WaterService : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// MinValue means no drink has been recorded since the service started.
    /// </summary>
    private DateTimeOffset _lastDrink = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReminder = DateTimeOffset.MinValue;

    public WaterService(SettingsStore settings)
    {
        _settings = settings;
        EnsureToday();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += (_, _) => CheckReminder();
        _timer.Start();
    }

    public event Action? Updated;
    public event Action? ReminderDue;

    public int TodayMl => _settings.Current.WaterTodayMl;
    /// <summary>
    /// The goal used everywhere is at least 250 ml, even if settings hold less.
    /// </summary>
    public int GoalMl => Math.Max(250, _settings.Current.WaterGoalMl);
    public double Progress => Math.Clamp((double)TodayMl / GoalMl, 0, 1);
    public bool GoalReached => TodayMl >= GoalMl;
    public string AmountText => $"{TodayMl / 1000d:0.0} / {GoalMl / 1000d:0.0} L";
    public string PercentText => $"{Math.Round(Progress * 100)}%";

    public string RemainingText
    {
        get
        {
            var remaining = Math.Max(0, GoalMl - TodayMl);
            // Counts 250 ml glasses rounded up, so 600 ml short gives 3 glasses.
            return remaining == 0
                ? "Target tercapai"
                : $"Kurang {(int)Math.Ceiling(remaining / 250d)} gelas lagi";
        }
    }

    public IReadOnlyList<WaterDay> LastWeek
    {
        get
        {
            var days = new List<WaterDay>();
            var today = DateTime.Today;
            for (var offset = 6; offset >= 0; offset--)
            {
                var date = today.AddDays(-offset);
                var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Today's value comes from the live counter rather than the history dictionary.
                var amount = date == today
                    ? TodayMl
                    : _settings.Current.WaterHistory.GetValueOrDefault(key, 0);
                days.Add(new WaterDay(date, amount, GoalMl));
            }
            return days;
        }
    }

    public void Add(int milliliters)
    {
        EnsureToday();
        // Negative amounts subtract. The total is held between 0 and three times the goal, so with
        // a 2000 ml goal it stops at 6000.
        _settings.Current.WaterTodayMl = Math.Clamp(TodayMl + milliliters, 0, GoalMl * 3);
        // Mirrors the total into today's history entry, so LastWeek and a later reload by
        // EnsureToday see it.
        _settings.Current.WaterHistory[
            DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = _settings.Current.WaterTodayMl;
        _lastDrink = DateTimeOffset.Now;
        _settings.Save();
        Updated?.Invoke();
    }

    public void ResetToday()
    {
        EnsureToday();
        _settings.Current.WaterTodayMl = 0;
        _settings.Current.WaterHistory[DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = 0;
        _settings.Save();
        Updated?.Invoke();
    }

    public void SetGoal(int milliliters)
    {
        // The stored goal is held to 500–6000 ml.
        _settings.Current.WaterGoalMl = Math.Clamp(
            milliliters, 500, 6000);
        _settings.Save();
        Updated?.Invoke();
    }

    private void EnsureToday()
    {
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // On a new date the counter is reloaded from that date's history entry, or set to 0 if
        // there is none.
        if (_settings.Current.WaterDate != today)
        {
            _settings.Current.WaterDate = today;
            _settings.Current.WaterTodayMl = _settings.Current.WaterHistory.GetValueOrDefault(today, 0);
        }
        // Removes entries older than 30 days. Ordinal comparison works because the keys are
        // zero-padded yyyy-MM-dd, and ToList copies the keys before any are removed.
        var cutoff = DateTime.Today.AddDays(-30)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var key in _settings.Current.WaterHistory.Keys.Where(key => string.Compare(key, cutoff, StringComparison.Ordinal) < 0).ToList())
            _settings.Current.WaterHistory.Remove(key);
    }

    private void CheckReminder()
    {
        EnsureToday();
        if (GoalReached) return;
        var interval = Math.Clamp(_settings.Current.WaterReminderMinutes,
            5, 240);
        var now = DateTimeOffset.Now;
        // The first tick with no drink recorded starts the interval from now instead of reminding
        // at once.
        if (_lastDrink == DateTimeOffset.MinValue)
        {
            _lastDrink = now;
            return;
        }
        if ((now - _lastDrink).TotalMinutes < interval) return;
        // Also waits a full interval after the previous reminder, so an ignored reminder repeats
        // at most once per interval.
        if ((now - _lastReminder).TotalMinutes < interval) return;
        _lastReminder = now;
        ReminderDue?.Invoke();
    }

    public void Dispose() => _timer.Stop();
}
