/*
 * Holds backup scheduling preferences as an immutable record and answers three questions: whether
 * a backup is due now, when the next one falls, and how to describe the schedule in Bulgarian.
 * IsDue, GetNextOccurrenceUtc and Describe all call Validate first, so an invalid combination
 * throws InvalidDataException instead of giving a result. Fixed-time modes expand each calendar
 * day into UTC instants through GetOccurrencesForDate, using local times in the zone named by
 * TimeZoneId. Daily interval and OnStartup modes work instead from the completion, scheduler-start
 * and machine-start times passed in.
 */
namespace TalsaRio.Backup.Core;

/// <summary>Persistent local scheduling preferences.</summary>
public sealed record BackupScheduleSettings
{
public BackupScheduleMode Mode { get; init; } = BackupScheduleMode.Daily;
public DailyScheduleKind DailyKind { get; init; } = DailyScheduleKind.Once;
/// <summary>
/// Times is read only by Daily Once and MultipleTimes; Weekly and Monthly use Time instead.
/// </summary>
public IReadOnlyList<string> Times { get; init; } = ["01:00"];
/// <summary>
/// Read only by Daily Interval, and must stay between 15 and 10080 minutes (7 days).
/// </summary>
public int IntervalMinutes { get; init; } = 180;
public IReadOnlyList<System.DayOfWeek> WeekDays { get; init; } =
[System.DayOfWeek.Monday];
public string Time { get; init; } = "01:00";
public MonthlyScheduleKind MonthlyKind { get; init; } =
MonthlyScheduleKind.DayOfMonth;
/// <summary>
/// Zero means the last day of the month.
/// </summary>
public int MonthDay { get; init; } = 1;
/// <summary>
/// Accepts 1 to 4 for that occurrence of MonthWeekDay in the month, or -1 for the last occurrence.
/// </summary>
public int WeekOfMonth { get; init; } = 1;
public System.DayOfWeek MonthWeekDay { get; init; } =
System.DayOfWeek.Monday;
public int StartupDelayMinutes { get; init; } = 5;
/// <summary>
/// When true, a run missed while the scheduler was not running starts MissedStartupDelayMinutes
/// after scheduler start; otherwise the next regular slot is awaited.
/// </summary>
public bool RunMissedAtStartup { get; init; } = true;
public int MissedStartupDelayMinutes { get; init; } = 5;

public void Validate()
{
// Both startup delays are capped at one day.
if (StartupDelayMinutes is < 0 or > 1440 ||
MissedStartupDelayMinutes is < 0 or > 1440)
{
throw new InvalidDataException(
"Закъснението при стартиране трябва да е между 0 и 1440 минути.");
}

switch (Mode)
{
case BackupScheduleMode.Daily:
ValidateDaily();
break;
case BackupScheduleMode.Weekly:
// Duplicate weekdays are rejected as well as an empty list.
if (WeekDays.Count == 0 || WeekDays.Distinct().Count() != WeekDays.Count)
{
throw new InvalidDataException(
"Изберете поне един различен ден от седмицата.");
}

ValidateTime(Time, "седмичния график");
break;
case BackupScheduleMode.Monthly:
ValidateMonthly();
ValidateTime(Time, "месечния график");
break;
case BackupScheduleMode.OnStartup:
case BackupScheduleMode.Manual:
break;
default:
throw new InvalidDataException("Неподдържан режим на архивиране.");
}
}

public bool IsDue(
DateTimeOffset? lastCompletedUtc,
DateTimeOffset nowUtc,
DateTimeOffset schedulerStartedUtc,
DateTimeOffset machineStartedUtc)
{
Validate();
if (Mode == BackupScheduleMode.Manual)
{
return false;
}

if (Mode == BackupScheduleMode.OnStartup)
{
// Due once the delay has passed since machine start, and only if nothing completed since that
// start; for example, a start at 08:00 with a 5-minute delay is due from 08:05 until a completion
// at or after 08:00 is recorded.
var becameDue = machineStartedUtc.AddMinutes(StartupDelayMinutes);
return nowUtc >= becameDue &&
(lastCompletedUtc is null || lastCompletedUtc < machineStartedUtc);
}

if (Mode == BackupScheduleMode.Daily &&
DailyKind == DailyScheduleKind.Interval)
{
var interval = TimeSpan.FromMinutes(IntervalMinutes);
// With no completion on record, waits for the missed-run delay if catch-up is on, otherwise a full
// interval after scheduler start.
if (lastCompletedUtc is null)
{
return RunMissedAtStartup
? nowUtc >=
schedulerStartedUtc.AddMinutes(
MissedStartupDelayMinutes)
: nowUtc >= schedulerStartedUtc.Add(interval);
}

// A completion from before this scheduler session is ignored when catch-up is off, and a full
// interval is counted from scheduler start instead.
if (lastCompletedUtc < schedulerStartedUtc && !RunMissedAtStartup)
{
return nowUtc >= schedulerStartedUtc.Add(interval);
}

// With catch-up on, an overdue run still waits out the missed-run delay after scheduler start.
if (lastCompletedUtc < schedulerStartedUtc &&
nowUtc < schedulerStartedUtc.AddMinutes(MissedStartupDelayMinutes))
{
return false;
}

// For example, a 180-minute interval and a last completion at 09:00 make the backup due from
// 12:00.
return nowUtc - lastCompletedUtc >= interval;
}

// Fixed-time modes are due only when the latest scheduled instant at or before now has not yet
// been followed by a completion.
var latest = GetLatestOccurrenceUtc(nowUtc);
if (latest is null ||
(lastCompletedUtc is not null && lastCompletedUtc >= latest))
{
return false;
}

// A slot reached after scheduler start runs at once, while a slot missed before start runs only
// with catch-up on and after its delay.
return latest >= schedulerStartedUtc ||
(RunMissedAtStartup &&
nowUtc >=
schedulerStartedUtc.AddMinutes(MissedStartupDelayMinutes));
}

public DateTimeOffset? GetNextOccurrenceUtc(
DateTimeOffset nowUtc,
DateTimeOffset? lastCompletedUtc = null,
DateTimeOffset? schedulerStartedUtc = null,
DateTimeOffset? machineStartedUtc = null)
{
Validate();
if (Mode == BackupScheduleMode.Manual)
{
return null;
}

if (Mode == BackupScheduleMode.OnStartup)
{
var startedAt = machineStartedUtc ?? nowUtc;
var next = startedAt.AddMinutes(StartupDelayMinutes);
// Returns null once the startup delay has already passed.
return next > nowUtc ? next : null;
}

if (Mode == BackupScheduleMode.Daily &&
DailyKind == DailyScheduleKind.Interval)
{
// Falls back from last completion to scheduler start to now, and the result can lie in the past
// when a run is overdue.
var lastRun = lastCompletedUtc ?? schedulerStartedUtc ?? nowUtc;
return lastRun.AddMinutes(IntervalMinutes);
}

var zone = ResolveTimeZone(TimeZoneId);
var local = TimeZoneInfo.ConvertTime(nowUtc, zone);

// Walks forward from today's local date for up to 400 days and returns the earliest instant
// strictly after now.
for (var offset = 0; offset <= 400; offset++)
{
var date = local.Date.AddDays(offset);
var candidates = GetOccurrencesForDate(date, zone)
.Order();

foreach (var candidate in candidates)
{
if (candidate > nowUtc)
{
return candidate;
}
}
}

return null;
}

public string Describe()
{
Validate();
return Mode switch
{
BackupScheduleMode.Daily => DailyKind switch
{
DailyScheduleKind.Once => $"Всеки ден в {Times[0]} ч.",
DailyScheduleKind.MultipleTimes =>
$"Всеки ден в {string.Join(", ", Times.Order(StringComparer.Ordinal))} ч.",
_ => $"На всеки {DescribeInterval(IntervalMinutes)} след последния успешен архив."
},
BackupScheduleMode.Weekly =>
$"Всяка седмица: {string.Join(", ", WeekDays.OrderBy(ToMondayFirst).Select(DescribeDay))}, в {Time} ч.",
BackupScheduleMode.Monthly => MonthlyKind switch
{
MonthlyScheduleKind.DayOfMonth when MonthDay == 0 => $"В последния ден на всеки месец в {Time} ч.",
MonthlyScheduleKind.DayOfMonth => $"Всеки месец на {MonthDay}-во число в {Time} ч.",
_ => $"Всеки {DescribeWeekOfMonth(WeekOfMonth)} {DescribeDay(MonthWeekDay)} от месеца в {Time} ч."
},
BackupScheduleMode.OnStartup => StartupDelayMinutes == 0
? "При всяко стартиране на компютъра."
: $"При стартиране на компютъра, след {StartupDelayMinutes} минути.",
BackupScheduleMode.Manual => "Без автоматичен график — архивиране само с „Архивирай сега“.",
_ => throw new InvalidDataException("Неподдържан режим на архивиране.")
};
}

/// <summary>
/// For example, 60 gives "1 час", 180 gives "3 часа" and 90 gives "90 минути".
/// </summary>
public static string DescribeInterval(int minutes) =>
minutes % 60 == 0
? minutes / 60 is 1
? "1 час"
: $"{minutes / 60} часа"
: $"{minutes} минути";

private void ValidateDaily()
{
if (DailyKind == DailyScheduleKind.Interval)
{
if (IntervalMinutes is < 15 or > 7 * 24 * 60)
{
throw new InvalidDataException(
"Дневният интервал трябва да е между 15 минути и 7 дни.");
}

return;
}

// Once needs exactly one time, because Describe reads Times[0]; MultipleTimes needs 2 to 12
// distinct times.
var required = DailyKind == DailyScheduleKind.Once ? 1 : 2;
// Once allows exactly one entry, and MultipleTimes allows 2 to 12.
if (Times.Count < required || Times.Count > (required == 1 ? 1 : 12))
{
throw new InvalidDataException(
DailyKind == DailyScheduleKind.Once
? "Изберете един час за дневния архив."
: "Изберете между 2 и 12 различни часа.");
}

if (Times.Distinct(StringComparer.Ordinal).Count() != Times.Count)
{
throw new InvalidDataException(
"Часовете за архивиране не трябва да се повтарят.");
}

foreach (var scheduledTime in Times)
{
ValidateTime(scheduledTime, "дневния график");
}
}

private void ValidateMonthly()
{
if (MonthlyKind == MonthlyScheduleKind.DayOfMonth)
{
// Zero passes this check as the last-day marker.
if (MonthDay is < 0 or > 31)
{
throw new InvalidDataException(
"Денят от месеца трябва да е между 1 и 31 или „последен ден“.");
}

return;
}

if (WeekOfMonth is not (-1 or (>= 1 and <= 4)))
{
throw new InvalidDataException(
"Изберете първа, втора, трета, четвърта или последна седмица.");
}
}

private DateTimeOffset? GetLatestOccurrenceUtc(
DateTimeOffset nowUtc)
{
var zone = ResolveTimeZone(TimeZoneId);
var local = TimeZoneInfo.ConvertTime(nowUtc, zone);

for (var offset = 0; offset <= 400; offset++)
{
// Walks backward day by day; a match on an earlier day is the most recent one, because later days
// had none at or before now.
var date = local.Date.AddDays(-offset);
var occurrence = GetOccurrencesForDate(date, zone)
.Where(value => value <= nowUtc)
.OrderDescending()
.FirstOrDefault();

// The default DateTimeOffset means that date had no slot at or before now.
if (occurrence != default)
{
return occurrence;
}
}

return null;
}

private IEnumerable<DateTimeOffset> GetOccurrencesForDate(
DateTime date,
TimeZoneInfo zone)
{
var applies = Mode switch
{
BackupScheduleMode.Daily =>
DailyKind != DailyScheduleKind.Interval,
BackupScheduleMode.Weekly =>
WeekDays.Contains(date.DayOfWeek),
BackupScheduleMode.Monthly => IsMonthlyDate(date),
_ => false
};

// Daily reads the Times list, while Weekly and Monthly use the single Time.
IReadOnlyList<string> printedTimes = applies
? Mode == BackupScheduleMode.Daily
? Times
: [Time]
: [];

foreach (var printedTime in printedTimes)
{
var parsedTime = TimeOnly.ParseExact(
printedTime,
"HH:mm",
System.Globalization.CultureInfo.InvariantCulture);
var local = DateTime.SpecifyKind(
date.Add(parsedTime.ToTimeSpan()),
DateTimeKind.Unspecified);

// A local time that falls in a daylight-saving gap does not exist, so that day's slot is dropped
// rather than shifted.
if (zone.IsInvalidTime(local))
{
continue;
}

yield return new DateTimeOffset(
TimeZoneInfo.ConvertTimeToUtc(local, zone),
TimeSpan.Zero);
}
}

private bool IsMonthlyDate(DateTime date)
{
if (MonthlyKind == MonthlyScheduleKind.DayOfMonth)
{
// Clamps to the month length, so MonthDay 31 in a 28-day February runs on the 28th.
var day = MonthDay == 0
? DateTime.DaysInMonth(date.Year, date.Month)
: Math.Min(MonthDay, DateTime.DaysInMonth(date.Year, date.Month));
return date.Day == day;
}

if (date.DayOfWeek != MonthWeekDay)
{
return false;
}

if (WeekOfMonth == -1)
{
// The last occurrence is the one where seven days later is already in the next month.
return date.AddDays(7).Month != date.Month;
}

// For example, day 15 gives (15 − 1) / 7 + 1 = 3, the third such weekday.
var ordinal = (date.Day - 1) / 7 + 1;
return ordinal == WeekOfMonth;
}

private static void ValidateTime(string value, string scheduleName)
{
if (!TimeOnly.TryParseExact(
value,
"HH:mm",
System.Globalization.CultureInfo.InvariantCulture,
System.Globalization.DateTimeStyles.None,
out _))
{
throw new InvalidDataException(
$"Невалиден час „{value}“ за {scheduleName}.");
}
}

/// <summary>
/// Sorts Monday first: Monday through Saturday map to 1–6 and Sunday to 7.
/// </summary>
private static int ToMondayFirst(System.DayOfWeek day) =>
day == System.DayOfWeek.Sunday ? 7 : (int)day;

private static string DescribeDay(System.DayOfWeek day) => day switch
{
System.DayOfWeek.Monday => "понеделник",
System.DayOfWeek.Tuesday => "вторник",
System.DayOfWeek.Wednesday => "сряда",
System.DayOfWeek.Thursday => "четвъртък",
System.DayOfWeek.Friday => "петък",
System.DayOfWeek.Saturday => "събота",
System.DayOfWeek.Sunday => "неделя",
_ => throw new ArgumentOutOfRangeException(nameof(day))
};

private static string DescribeWeekOfMonth(int week) => week switch
{
1 => "първи",
2 => "втори",
3 => "трети",
4 => "четвърти",
-1 => "последен",
_ => throw new ArgumentOutOfRangeException(nameof(week))
};

/// <summary>
/// Retries with the Windows zone id only when the IANA id "Europe/Sofia" is not found; any other
/// unknown id still throws.
/// </summary>
internal static TimeZoneInfo ResolveTimeZone(string id)
{
try
{
return TimeZoneInfo.FindSystemTimeZoneById(id);
}
catch (TimeZoneNotFoundException) when (string.Equals(
id,
"Europe/Sofia",
StringComparison.OrdinalIgnoreCase))
{
return TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time");
}
}

public string TimeZoneId { get; init; } = "Europe/Sofia";
}
