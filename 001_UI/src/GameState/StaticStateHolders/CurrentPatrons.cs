/*
 * Supplies the patron list for each game mode. Normal and reckoning games use patrons read from
 * save data, special missions use the mission's configured patrons, and the tutorial uses a fixed
 * trio.
 */
using System;
using BaseSystem;
using GameRule.SpecialMission;
using Utility.SaveData;

namespace GameState.StaticStateHolders
{
    /// <summary>
    /// ゲームモード毎のパトロン情報を保持するクラス
    /// </summary>
    public static class CurrentPatrons
    {
        private static readonly Patron[] TUTORIAL = { Patron.Lucifer, Patron.Satan, Patron.Leviathan };
        /// <summary>
        /// Read from save data when the class is first used; RefreshInGame reads it again.
        /// </summary>
        private static Patron[] _inGame = ZalraliaSaveDataAccessor.GetPatrons();
        /// <summary>
        /// Holds three default Patron values until SetMission runs.
        /// </summary>
        private static Patron[] _specialMission = new Patron[3];

        public static Patron[] Get(GameMode gameMode)
        {
            return gameMode switch
            {
                GameMode.NormalGame => _inGame,
                GameMode.Reckoning => _inGame,
                GameMode.SpecialMission => _specialMission,
                GameMode.TutorialGame => TUTORIAL,
                _ => throw new ArgumentOutOfRangeException(nameof(gameMode), gameMode, null),
            };
        }

        public static void RefreshInGame()
        {
            _inGame = ZalraliaSaveDataAccessor.GetPatrons();
        }

        public static void SetMission(MissionType missionType)
        {
            BaseSystem.BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            var missionPatrons = SpecialMissionMaster.GetMissionPatrons(missionType);
            // A mission with no patrons throws, and the previous mission patrons are kept.
            if (missionPatrons.Length == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(missionType), missionType, null);
            }

            _specialMission = missionPatrons;
        }
    }
}
