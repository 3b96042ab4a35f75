// Stand-in for Steamworks.NET: user stats kept in memory, global stats built from what this process stored, Web API tickets, and the callback queue that SteamAPI.RunCallbacks dispatches.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultInvalidParam = 8,
    }

    [Serializable]
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0xFFFFFFFFFFFFFFFFul);
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public override string ToString() => m_SteamAPICall.ToString();
        public override bool Equals(object other) => other is SteamAPICall_t call && this == call;
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
    }

    [Serializable]
    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0u);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public override string ToString() => m_HAuthTicket.ToString();
        public override bool Equals(object other) => other is HAuthTicket ticket && this == ticket;
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !(x == y);
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct GlobalStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    // A broadcast callback: every registered handler of this type sees each queued result.
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate m_Func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>();
            callback.Register(func);
            return callback;
        }

        public void Register(DispatchDelegate func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            Unregister();
            m_Func = func;
            SteamCallbackQueue.Listen(typeof(T), this);
        }

        public void Unregister()
        {
            m_Func = null;
            SteamCallbackQueue.Forget(typeof(T), this);
        }

        public void Dispose() => Unregister();

        internal void Deliver(T value) => m_Func?.Invoke(value);
    }

    // The answer to one API call: delivered only to the call result that was Set to that handle.
    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate m_Func;
        private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { m_Func = func };

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) m_Func = func;
            if (m_Func == null) throw new InvalidOperationException("CallResult function was null, you must either set it in the CallResult Constructor or via Set()");
            Cancel();
            m_hAPICall = hAPICall;
            if (hAPICall != SteamAPICall_t.Invalid) SteamCallbackQueue.Await(hAPICall, this);
        }

        public bool IsActive() => m_hAPICall != SteamAPICall_t.Invalid;

        public void Cancel()
        {
            if (IsActive()) SteamCallbackQueue.Forget(m_hAPICall);
            m_hAPICall = SteamAPICall_t.Invalid;
        }

        public void Dispose() => Cancel();

        internal void Deliver(SteamAPICall_t call, T value)
        {
            if (call != m_hAPICall) return;
            m_hAPICall = SteamAPICall_t.Invalid;
            // bIOFailure is always false in this stub. Steamworks.NET passes true when the call
            // failed on the client.
            m_Func?.Invoke(value, false);
        }
    }

    // Results wait here until the game's next SteamAPI.RunCallbacks, as with the real client.
    internal static class SteamCallbackQueue
    {
        private static readonly Dictionary<Type, List<object>> Listeners = new Dictionary<Type, List<object>>();
        private static readonly Dictionary<SteamAPICall_t, object> Awaiting = new Dictionary<SteamAPICall_t, object>();
        private static readonly Queue<Action> Pending = new Queue<Action>();
        private static ulong _nextCall = 1;

        static SteamCallbackQueue()
        {
            UnityEngine.EngineLoop.Resetting += Clear;
        }

        internal static void Listen(Type type, object callback)
        {
            if (!Listeners.TryGetValue(type, out var list)) Listeners[type] = list = new List<object>();
            if (!list.Contains(callback)) list.Add(callback);
        }

        internal static void Forget(Type type, object callback)
        {
            if (Listeners.TryGetValue(type, out var list)) list.Remove(callback);
        }

        internal static void Await(SteamAPICall_t call, object callResult) => Awaiting[call] = callResult;

        internal static void Forget(SteamAPICall_t call) => Awaiting.Remove(call);

        internal static void Post<T>(T value)
        {
            Pending.Enqueue(() =>
            {
                if (!Listeners.TryGetValue(typeof(T), out var list)) return;
                foreach (var callback in list.ToArray()) ((Callback<T>)callback).Deliver(value);
            });
        }

        internal static SteamAPICall_t PostResult<T>(T value)
        {
            var call = new SteamAPICall_t(_nextCall++);
            Pending.Enqueue(() =>
            {
                if (Awaiting.TryGetValue(call, out var target))
                {
                    Awaiting.Remove(call);
                    ((CallResult<T>)target).Deliver(call, value);
                }
            });
            return call;
        }

        internal static void Dispatch()
        {
            // Results posted by a handler wait for the next dispatch.
            for (int count = Pending.Count; count > 0 && Pending.Count > 0; count--) Pending.Dequeue()();
        }

        internal static void Clear()
        {
            Pending.Clear();
            Awaiting.Clear();
        }
    }

    public static class SteamUserStats
    {
        private static readonly Dictionary<string, int> Current = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Stored = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> GlobalTotals = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly Dictionary<string, SortedDictionary<DateTime, long>> GlobalDays =
            new Dictionary<string, SortedDictionary<DateTime, long>>(StringComparer.Ordinal);
        private static int _requestedHistoryDays = -1;

        static SteamUserStats()
        {
            UnityEngine.EngineLoop.Resetting += () =>
            {
                Current.Clear();
                Stored.Clear();
                GlobalTotals.Clear();
                GlobalDays.Clear();
                _requestedHistoryDays = -1;
            };
        }

        public static bool GetStat(string pchName, out int pData)
        {
            pData = 0;
            if (!SteamAPI.Initialized || string.IsNullOrEmpty(pchName)) return false;
            // An unknown stat name still returns true here, giving 0, and stats need no earlier
            // RequestCurrentStats. The real GetStat returns false for a stat that is not defined
            // for the app or not yet received.
            Current.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            if (!SteamAPI.Initialized || string.IsNullOrEmpty(pchName)) return false;
            Current[pchName] = nData;
            return true;
        }

        // Commits the set values; what each stat rose by is added to this app's global totals for today.
        public static bool StoreStats()
        {
            if (!SteamAPI.Initialized) return false;
            DateTime today = DateTime.UtcNow.Date;
            foreach (var pair in Current)
            {
                Stored.TryGetValue(pair.Key, out int before);
                long rise = (long)pair.Value - before;
                Stored[pair.Key] = pair.Value;
                if (rise <= 0) continue;
                GlobalTotals.TryGetValue(pair.Key, out long total);
                GlobalTotals[pair.Key] = total + rise;
                if (!GlobalDays.TryGetValue(pair.Key, out var days)) GlobalDays[pair.Key] = days = new SortedDictionary<DateTime, long>();
                days.TryGetValue(today, out long day);
                days[today] = day + rise;
            }
            // m_nGameID is always 0 in this stub, whereas the real callback carries the game's ID.
            SteamCallbackQueue.Post(new UserStatsStored_t { m_nGameID = 0, m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static SteamAPICall_t RequestGlobalStats(int nHistoryDays)
        {
            if (!SteamAPI.Initialized) return SteamAPICall_t.Invalid;
            _requestedHistoryDays = Math.Clamp(nHistoryDays, 0, 60);
            return SteamCallbackQueue.PostResult(new GlobalStatsReceived_t { m_nGameID = 0, m_eResult = EResult.k_EResultOK });
        }

        public static bool GetGlobalStat(string pchStatName, out long pData)
        {
            pData = 0;
            if (!SteamAPI.Initialized || _requestedHistoryDays < 0 || pchStatName == null) return false;
            if (!GlobalTotals.TryGetValue(pchStatName, out pData)) return Stored.ContainsKey(pchStatName);
            return true;
        }

        // Newest day first; returns how many elements were written.
        public static int GetGlobalStatHistory(string pchStatName, long[] pData, uint cubData)
        {
            if (!SteamAPI.Initialized || _requestedHistoryDays < 0 || pchStatName == null || pData == null) return 0;
            int capacity = (int)Math.Min(Math.Min((uint)pData.Length, cubData / sizeof(long)), (uint)_requestedHistoryDays);
            GlobalDays.TryGetValue(pchStatName, out var days);
            DateTime today = DateTime.UtcNow.Date;
            int written = 0;
            for (; written < capacity; written++)
            {
                long value = 0;
                days?.TryGetValue(today.AddDays(-written), out value);
                pData[written] = value;
            }
            return written;
        }
    }

    public static class SteamUser
    {
        private static readonly HashSet<uint> Active = new HashSet<uint>();
        private static uint _nextTicket = 1;

        static SteamUser()
        {
            UnityEngine.EngineLoop.Resetting += Active.Clear;
        }

        // The ticket's bytes arrive later through GetTicketForWebApiResponse_t.
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            if (!SteamAPI.Initialized) return HAuthTicket.Invalid;
            var handle = new HAuthTicket(_nextTicket++);
            Active.Add(handle.m_HAuthTicket);
            // The ticket is 234 random bytes made locally, not one issued by Steam, so it will not
            // validate through the Steam Web API as a real ticket does.
            byte[] ticket = RandomNumberGenerator.GetBytes(234);
            SteamCallbackQueue.Post(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = EResult.k_EResultOK,
                m_cubTicket = ticket.Length,
                m_rgubTicket = ticket
            });
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            Active.Remove(hAuthTicket.m_HAuthTicket);
        }
    }
}
