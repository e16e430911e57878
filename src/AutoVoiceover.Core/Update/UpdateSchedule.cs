namespace AutoVoiceover.Core.Update;

/// <summary>
/// 自动更新检查频率只有这一道门。
/// </summary>
public static class UpdateSchedule
{
    /// <summary>interval 的代码权威。</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <param name="lastCheck"><c>AppSettingsStore.LastUpdateCheckUtc</c>, null when never checked.</param>
    /// <remarks>
    /// 时钟被调回去时 <c>now - lastCheck</c> 是负数，按原始比较会被永久挡住，直到墙钟回到上次检查之后——
    /// 所以上次检查若比现在晚五分钟以上，就视为已到期。
    /// </remarks>
    public static bool IsDue(DateTimeOffset? lastCheck, DateTimeOffset now)
    {
        // A last check more than five minutes in the future counts as due. For example, last at
        // 10:00 and now 09:50 is due, while last at 09:58 and now 09:55 is not.
        if (lastCheck is { } last && now - last < Interval && last <= now + TimeSpan.FromMinutes(5))
            return false;
        return true;
    }
}
