/*
 * Unity component that decrements registered ILoseCount buffs on a timer: CreateInstance makes it
 * the static instance and sets a one-second span, StartTimer launches a loop cancelled on destroy,
 * and each cycle calls LoseCount on every registered buff whose count is positive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Buff.Interface;
using Items.Delivery;

namespace Buff.BuffManagerHelpers
{
	public class UpdateBuffCounter : MonoBehaviour
	{
		private bool _isInitialized;
		private readonly List<ILoseCount> _buffList = new();

		public static UpdateBuffCounter instance;

		/// <summary>
		/// Static, so SetRefreshSpan on any instance changes the span for the next wait of every
		/// running loop.
		/// </summary>
		private static float _refreshSpan;

		public void SetRefreshSpan(float span)
		{
			_refreshSpan = span;
		}

		public void CreateInstance()
		{
			if (instance)
			{
				Destroy(instance);
			}

			instance = this;

			Initialize();
		}

		private void Initialize()
		{
			SetRefreshSpan(1f);
			_isInitialized = true;
		}

		public void StartTimer()
		{
			// Calling StartTimer before CreateInstance throws.
			if (!_isInitialized)
			{
				throw new Exception("UpdateBuffCounter is not initialized");
			}

			TickAsync(this.GetCancellationTokenOnDestroy()).Forget();
		}

		private async UniTask TickAsync(CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				// Waiting first puts the first decrement one span after start, timed to
				// FixedUpdate.
				await UniTask.Delay(
					TimeSpan.FromSeconds(_refreshSpan),
					delayTiming: PlayerLoopTiming.FixedUpdate,
					cancellationToken: token
				);

				foreach (ILoseCount buff in _buffList)
				{
					if (buff.GetCurrentBuffCount() > 0)
					{
						using ResourceTagsRecorder.StatsCashReasonScope _ =
							ResourceTagsRecorder.BeginStatsReason(StatsCashReason.BuffRelicIncome, buff.GetTagID());
						// Runs inside a BuffRelicIncome stats reason scope keyed by the buff's tag
						// ID, disposed right after the call.
						buff.LoseCount();
					}
				}
			}
		}

		public void RegisterBuff(ILoseCount buff)
		{
			_buffList.Add(buff);
		}

		public void UnregisterBuff(ILoseCount buff)
		{
			_buffList.Remove(buff);
		}
	}
}
