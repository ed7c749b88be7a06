/*
 * Keeps one static pending flag for room-random mode; Toggle inverts it and logs the new value for
 * callers to read.
 */
namespace StartingAbilityPicker
{
    /// <summary>
    /// 房间随机模式的待定切换：只记下切换，不重连房间。
    /// </summary>
    public static class RoomRandomMode
    {
        public static bool IsPending { get; private set; }

        public static void Toggle()
        {
            IsPending = !IsPending;
            Plugin.Log.LogInfo($"[房间随机] 模式切换待定: {IsPending}");
        }
    }
}
