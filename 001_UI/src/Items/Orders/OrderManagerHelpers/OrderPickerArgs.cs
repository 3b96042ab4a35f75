/*
 * Bundles the orderer selector, a slot index, the order slots and an optional tutorial reward
 * layout for an order picker.
 */
using Crowdfunding;

namespace Items.Orders.OrderManagerHelpers;

public struct OrderPickerArgs
{
	public readonly OrdererSelector ordererSelector;

	public readonly int index;

	public readonly OrderSlot[] orderSlots;

	internal readonly TutorialOrderRewardLayout tutorialRewardLayout;

	/// <summary>
	/// Public callers cannot supply a layout, so args built this way always carry a null
	/// tutorialRewardLayout.
	/// </summary>
	public OrderPickerArgs(OrdererSelector ordererSelector, int index, OrderSlot[] orderSlots)
		: this(ordererSelector, index, orderSlots, null)
	{
	}

	internal OrderPickerArgs(
		OrdererSelector ordererSelector,
		int index,
		OrderSlot[] orderSlots,
		TutorialOrderRewardLayout tutorialRewardLayout)
	{
		this.ordererSelector = ordererSelector;
		this.index = index;
		this.orderSlots = orderSlots;
		this.tutorialRewardLayout = tutorialRewardLayout;
	}
}
