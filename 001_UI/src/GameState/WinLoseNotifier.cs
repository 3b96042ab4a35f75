/*
 * Calls registered win, lose and game-dispose handlers in registration order. Win and lose
 * handlers are wrapped in entries that remember success, so each one completes at most once. A
 * handler that throws is tried again on the next OnWin or OnLose call, while the others still run,
 * and all failures are thrown together afterwards as one AggregateException.
 */
using System;
using System.Collections.Generic;

namespace GameState
{
    public class WinLoseNotifier
    {
        private sealed class NotificationEntry<TSubscriber> where TSubscriber : class
        {
            internal TSubscriber Subscriber { get; }
            /// <summary>
            /// Set once the subscriber ran without throwing, or at once for a null subscriber, so
            /// later notifications skip it.
            /// </summary>
            internal bool IsCompleted { get; set; }

            internal NotificationEntry(TSubscriber subscriber)
            {
                Subscriber = subscriber;
            }
        }

        private readonly List<NotificationEntry<IOnWin>> _onWins = new();
        private readonly List<NotificationEntry<IOnLose>> _onLoses = new();
        private readonly List<IOnDisposeGame> _onDisposeGames = new();

        public void RegisterOnWin(IOnWin onWin)
        {
            _onWins.Add(new NotificationEntry<IOnWin>(onWin));
        }

        public void RegisterOnLose(IOnLose onLose)
        {
            _onLoses.Add(new NotificationEntry<IOnLose>(onLose));
        }

        public void RegisterOnDisposeGame(IOnDisposeGame onDisposeGame)
        {
            _onDisposeGames.Add(onDisposeGame);
        }

        public void OnWin()
        {
            NotifyPending(_onWins, subscriber => subscriber.OnWin(), "win");
        }

        public void OnLose()
        {
            NotifyPending(_onLoses, subscriber => subscriber.OnLose(), "lose");
        }

        private static void NotifyPending<TSubscriber>(
            IEnumerable<NotificationEntry<TSubscriber>> entries,
            Action<TSubscriber> notify,
            string notificationName)
            where TSubscriber : class
        {
            // 先に登録された勝敗処理が、後続の処理を飛ばしても未通知だけを再試行する。
            List<Exception> exceptions = null;

            foreach (var entry in entries)
            {
                if (entry.IsCompleted)
                {
                    continue;
                }

                if (entry.Subscriber == null)
                {
                    entry.IsCompleted = true;
                    continue;
                }

                try
                {
                    notify(entry.Subscriber);
                    entry.IsCompleted = true;
                }
                catch (Exception exception)
                {
                    (exceptions ??= new List<Exception>()).Add(exception);
                }
            }

            if (exceptions != null)
            {
                // Thrown only after every pending entry has been tried, so one failure does not
                // keep later subscribers from running.
                throw new AggregateException($"One or more {notificationName} subscribers failed.", exceptions);
            }
        }

        /// <summary>
        /// Dispose handlers have no completion tracking: each call notifies all of them again, and
        /// one that throws stops the rest.
        /// </summary>
        public void OnDispose()
        {
            if (_onDisposeGames == null) return;
            foreach (var t in _onDisposeGames)
            {
                t?.OnDisposeGame();
            }
        }
    }

    /// <summary>
    /// On either a win or a loss, clears the saved office initial points unless the static
    /// CurrentGameMode is the tutorial at that moment.
    /// </summary>
    public sealed class OfficeInitialPointRerollScheduler : IOnWin, IOnLose
    {
        public void OnWin()
        {
            ResetForNextOfficeIfNeeded();
        }

        public void OnLose()
        {
            ResetForNextOfficeIfNeeded();
        }

        private static void ResetForNextOfficeIfNeeded()
        {
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame)
            {
                return;
            }

            Utility.SaveData.ZalraliaSaveDataAccessor.ResetOfficeInitialPoints();
        }
    }
}
