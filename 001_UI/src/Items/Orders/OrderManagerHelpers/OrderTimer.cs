/*
 * Counts play time toward a reset interval, emits OnResetAsObservable each time the interval is
 * reached, and fills a UI image with the progress. The interval starts at 120 seconds and is
 * rebuilt from the registered modifiers whenever they change or are read. Ticking begins only
 * after StartTimer and pauses while the game state manager reports no play. DisableTimer stops it,
 * and no shown call clears that flag.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using GameState;
using R3;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;

namespace Items.Orders.OrderManagerHelpers;

public class OrderTimer : MonoBehaviour
{
	private readonly Subject<Unit> _onReset = new();

	private float _elapsedTime;

	private readonly List<IModifier> _modifiers = new();

	private float _resetTime;

	private const float ResetTimeDefault = 120f;

	[SerializeField]
	private Image _imageTimer;

	private GameStateManager _gameStateManager;

	private bool _hasTimerStarted;

	private bool _isDisabled;

	public Observable<Unit> OnResetAsObservable => _onReset;

	public void RegisterModifier(IModifier modifier)
	{
		if (_isDisabled)
		{
			return;
		}

		_modifiers.Add(modifier);
		CalcCurrentTime();
	}

	public void RemoveModifier(IModifier modifier)
	{
		if (_isDisabled)
		{
			return;
		}

		_modifiers.Remove(modifier);
		CalcCurrentTime();
	}

	/// <summary>
	/// Returns the seconds elapsed in the current cycle; the recalculation only refreshes the
	/// interval.
	/// </summary>
	public float GetCurrentTime()
	{
		CalcCurrentTime();
		return _elapsedTime;
	}

	/// <summary>
	/// Modifiers apply in registration order. Add 30 then Multiply 0.5 gives 75, the reverse order
	/// gives 90, and an Override discards everything before it. The result is clamped to 1..99999.
	/// </summary>
	private void CalcCurrentTime()
	{
		_resetTime = ResetTimeDefault;
		foreach (var item in _modifiers)
		{
			var mathType = item.MathType;
			var modifyValue = item.ModifyValue;
			switch (mathType)
			{
				case MathType.Add:
					_resetTime += modifyValue;
					break;
				case MathType.Multiply:
					_resetTime *= modifyValue;
					break;
				case MathType.Override:
					_resetTime = modifyValue;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		_resetTime = Mathf.Clamp(_resetTime, 1f, 99999f);
	}

	public void StartTimer(GameStateManager gameStateManager)
	{
		if (_isDisabled)
		{
			return;
		}

		CalcCurrentTime();
		_hasTimerStarted = true;
		_gameStateManager = gameStateManager;
	}

	/// <summary>
	/// タイマーを無効化する
	/// </summary>
	public void DisableTimer()
	{
		_isDisabled = true;
		_hasTimerStarted = false;
		_elapsedTime = 0f;
		if (_imageTimer)
		{
			_imageTimer.fillAmount = 0f;
		}
	}

	private void FixedUpdate()
	{
		if (!_hasTimerStarted)
		{
			return;
		}

		if (!_gameStateManager || !_gameStateManager.IsPlayingGame())
		{
			return;
		}

		_elapsedTime += Time.fixedDeltaTime;
		if (_elapsedTime >= _resetTime)
		{
			// Time past the interval is dropped, not carried into the next cycle.
			_elapsedTime = 0;
			_onReset.OnNext(Unit.Default);
		}

		_imageTimer.fillAmount = _elapsedTime / _resetTime;
	}

	private void OnDestroy()
	{
		_onReset.Dispose();
	}
}
