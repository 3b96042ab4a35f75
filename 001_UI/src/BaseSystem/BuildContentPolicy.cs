/*
 * Centralises the build's content gates as constants and checks built on them: which difficulties,
 * game modes and patrons a game start may use, and whether progress resets for a build type. Each
 * Is* predicate first rejects integers that name no declared enum member and then compares against
 * the constants. The ThrowIf* helpers wrap those predicates and raise InvalidOperationException
 * naming BuildDefinition.CurrentBuild. ThrowIfGameStartUnavailable checks mode, then difficulty,
 * and adds the three-patron selection check only for NormalGame and Reckoning.
 */
using System;
using System.Collections.Generic;

using GameState;

namespace BaseSystem
{
	/// <summary>製品に含める体験と、リリース beta で許可する体験の唯一の判定口。</summary>
	public static class BuildContentPolicy
	{
		/// <summary>検証用で常にfalse指定する。製品用で常にtrue指定する。</summary>
		public const bool IncludesProductContent = true;

		/// <summary>
		/// Difficulties compare by underlying enum value, so every defined member ordered at or
		/// below this cap counts as included.
		/// </summary>
		public const Difficulty MaxIncludedDifficulty =
			Difficulty.Inferno3;

		public const bool SupportsOfficeReturnFromInGame = true;

		public const bool IncludesSpecialMission            = true;
		public const bool IncludesReckoning                 = true;
		public const bool IncludesProductPatronUnlocks      = true;
		public const bool IncludesTradeObjectSpawn          = true;
		public const bool IncludesTelephoneObjectSpawn      = true;

		public static bool ShouldResetProgressOnGameStart(BuildDefinition.BuildType buildType)
		{
			return buildType == BuildDefinition.BuildType.Exhibition;
		}

		public static bool IsDifficultyIncluded(Difficulty difficulty)
		{
			// Without this guard, an undefined integer below the cap would pass the <= comparison.
			if (!Enum.IsDefined(typeof(Difficulty), difficulty))
			{
				return false;
			}

			return difficulty <= MaxIncludedDifficulty;
		}

		public static Difficulty ClampDifficulty(Difficulty difficulty)
		{
			if (!Enum.IsDefined(typeof(Difficulty), difficulty))
			{
				// Undefined values fall back to NewCustomer, while defined values above the cap
				// are lowered to MaxIncludedDifficulty.
				return Difficulty.NewCustomer;
			}

			return IsDifficultyIncluded(difficulty)
				? difficulty
				: MaxIncludedDifficulty;
		}

		public static bool IsGameModeIncluded(GameMode gameMode)
		{
			if (!Enum.IsDefined(typeof(GameMode), gameMode))
			{
				return false;
			}

			// SpecialMission and Reckoning have their own switches; every other defined mode
			// follows IncludesProductContent.
			return gameMode switch
			{
				GameMode.SpecialMission => IncludesSpecialMission,
				GameMode.Reckoning      => IncludesReckoning,
				_                       => IncludesProductContent,
			};
		}

		public static bool IsPatronIncluded(Patron patron)
		{
			// Undefined is a declared member, so it is excluded explicitly as well as out-of-range
			// values.
			if (!Enum.IsDefined(typeof(Patron), patron) || patron == Patron.Undefined)
			{
				return false;
			}

			return true;
		}

		public static void ThrowIfDifficultyUnavailable(Difficulty difficulty)
		{
			if (IsDifficultyIncluded(difficulty))
			{
				return;
			}

			throw new InvalidOperationException(
				$"Difficulty is not included in this build: {difficulty} / {BuildDefinition.CurrentBuild}");
		}

		public static void ThrowIfGameModeUnavailable(GameMode gameMode)
		{
			if (IsGameModeIncluded(gameMode))
			{
				return;
			}

			throw new InvalidOperationException(
				$"GameMode is not included in this build: {gameMode} / {BuildDefinition.CurrentBuild}");
		}

		public static void ThrowIfSpecialMissionUnavailable()
		{
		}

		public static void ThrowIfTradeObjectSpawnUnavailable()
		{
		}

		public static void ThrowIfTelephoneObjectSpawnUnavailable()
		{
		}

		public static void ThrowIfPatronSelectionUnavailable(
			IReadOnlyList<Patron> patrons)
		{
			// A null list or any count other than three fails before any patron is inspected.
			if (patrons == null || patrons.Count != 3)
			{
				throw new InvalidOperationException("Exactly three Patrons must be selected.");
			}

			HashSet<Patron> selectedPatrons = new();
			foreach (Patron patron in patrons)
			{
				// Each patron must be a real member and appear in Patrons.CAN_CONTACT_PATRONS; the
				// first failure throws, so later entries go unchecked.
				if (!IsPatronIncluded(patron) ||
					!Patrons.CAN_CONTACT_PATRONS.Contains(patron))
				{
					throw new InvalidOperationException(
						$"Patron is not selectable in this build: {patron} / {BuildDefinition.CurrentBuild}");
				}

				// HashSet.Add returns false on a repeat, so [A, B, A] passes A and B and throws on
				// the second A.
				if (!selectedPatrons.Add(patron))
				{
					throw new InvalidOperationException(
						$"Patron selection contains a duplicate: {patron}");
				}
			}
		}

		public static void ThrowIfGameStartUnavailable(
			GameMode gameMode,
			Difficulty difficulty,
			IReadOnlyList<Patron> patrons)
		{
			ThrowIfGameModeUnavailable(gameMode);
			ThrowIfDifficultyUnavailable(difficulty);

			// Other modes start without patron validation, so their patron list may be null.
			if (gameMode is GameMode.NormalGame or GameMode.Reckoning)
			{
				ThrowIfPatronSelectionUnavailable(patrons);
			}
		}
	}
}
