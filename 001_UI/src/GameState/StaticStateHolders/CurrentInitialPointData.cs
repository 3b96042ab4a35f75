/*
 * Keeps initial placement data per game mode in static fields. Normal and reckoning games share
 * one set, special missions have their own, and the tutorial builds fresh data on every Get.
 */
using System;
using Map.Initializer;
using Tutorial.InGameTutorial;
using UnityEngine;
using Utility.SaveData;

namespace GameState.StaticStateHolders
{
    /// <summary>
    /// ゲームモード毎の初期配置データを保持するクラス
    /// </summary>
    public static class CurrentInitialPointData
    {
        private static InitialPointData _inGame = new();
        /// <summary>
        /// Null until SetSpecialMission runs, so Get for SpecialMission returns null before then.
        /// </summary>
        private static InitialPointData _specialMission;

        public static InitialPointData Get(GameMode gameMode)
        {
            // Any mode not listed throws ArgumentOutOfRangeException.
            return gameMode switch
            {
                GameMode.NormalGame => _inGame,
                GameMode.Reckoning => _inGame,
                GameMode.SpecialMission => _specialMission,
                GameMode.TutorialGame => TutorialGridDataPlanner.Create(Vector2Int.zero),
                _ => throw new ArgumentOutOfRangeException(nameof(gameMode), gameMode, null),
            };
        }

        public static void SetInGame(InitialPointData initialPointData)
        {
            _inGame = initialPointData;
        }

        public static void SetSpecialMission(InitialPointData initialPointData)
        {
            _specialMission = initialPointData;
        }
    }
}
