/*
 * Applies one inventory operation reported by a client to the player's server-side inventory,
 * dragged item and active colony stockpile. The constructor reads the action from a byte stream.
 * Process checks that the source still holds the items and the target can take them before moving
 * anything; otherwise it leaves state unchanged. Except for unknown action types, every call ends
 * by acknowledging ActionID with NP_InvDelSync and sending the stockpile to the player, whether or
 * not anything moved.
 */
using System;
using System.Collections.Generic;
using Welremex;

namespace Shared
{
	public struct ItemManagementAction
	{
		public enum EAction
		{
			DraggedItemToInventory,
			DraggedItemToStockpile,
			StockpileToDraggedItem,
			InventoryToDraggedItem,
			InventoryConsumedItem,
			InventoryProducedItem,
			SwapInventoryDragged,
			MadeRecipe,
			InventoryToStockpile,		
			StockpileToInventory,
			DraggedItemToTrash,
		}

		/// <summary>
		/// Fields are read in a fixed order (key, source, goal, action ID and item, action type),
		/// so the sending side must write them in that order.
		/// </summary>
		public ItemManagementAction(ByteReader reader)
		{
			this.Key = new Recipes.RecipeKey(reader.ReadVariableUInt());

			this.SourceIndex = reader.ReadVariableInt();
			this.SourceItem = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());

			this.GoalIndex = reader.ReadVariableInt();
			this.GoalItem = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());

			this.ActionID = reader.ReadVariableUInt();
			this.ActionItem = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());

			this.ActionType = (EAction)reader.ReadVariableInt();
		}
		
		public int SourceIndex;
		public InventoryItem SourceItem;

		public int GoalIndex;
		public InventoryItem GoalItem;
		
		public UInt32 ActionID;
		public InventoryItem ActionItem;

		public EAction ActionType;

		public Recipes.RecipeKey Key;

		public void Process(Players.Player player)
		{
			Inventory inventory = player.Inventory;
			// Stays null when the player has no active colony group; stockpile actions then do
			// nothing.
			Stockpile stockpile = null;
			if (player.ActiveColonyGroup != null)
			{
				stockpile = player.ActiveColonyGroup.Stockpile;
			}
			switch (ActionType)
			{
				case EAction.DraggedItemToInventory:
					//if we still have the item and we can add the item
					if (inventory.DraggedItem.Contains(ActionItem))
					{
						if (inventory.GetAt(GoalIndex).CanAdd(ActionItem))
						{
							// Type 0 marks an empty slot, which takes the item as it is; otherwise
							// only the amount is added.
							if (inventory.GetAt(GoalIndex).Type == 0)
							{
								inventory.SetAt(GoalIndex, ActionItem);
							}
							else
							{
								inventory.SetAt(GoalIndex, inventory.GetAt(GoalIndex) + ActionItem.Amount);
							}
							// The dragged item's remainder is judged from the client-sent
							// SourceItem amount. For example, SourceItem 10 and ActionItem 4 leave
							// 6 dragged, while 4 and 4 clear it.
							if (SourceItem.Amount - ActionItem.Amount <= 0)
							{
								inventory.DraggedItem = default(InventoryItem);
							}
							else
							{
								inventory.DraggedItem -= ActionItem.Amount;
							}
						}
					}
					break;
				case EAction.DraggedItemToStockpile:
					if (inventory.DraggedItem.Contains(ActionItem))
					{
						if (stockpile != null)
						{
							if (SourceItem.Amount - ActionItem.Amount <= 0)
							{
								inventory.DraggedItem = default(InventoryItem);
							}
							else
							{
								inventory.DraggedItem -= ActionItem.Amount;
							}
							stockpile.Add(ActionItem);
						}
					}
					break;
				case EAction.DraggedItemToTrash:
					if (inventory.DraggedItem.Contains(ActionItem))
					{
						if (SourceItem.Amount - ActionItem.Amount <= 0)
						{
							inventory.DraggedItem = default(InventoryItem);
						}
						else
						{
							inventory.DraggedItem -= ActionItem.Amount;
						}
					}
					break;
				case EAction.InventoryConsumedItem:
					if (inventory.GetAt(SourceIndex).Contains(ActionItem))
					{
						// A slot left with zero or less is set to InventoryItem.Empty rather than
						// to a zero amount.
						if (inventory.GetAt(SourceIndex).Amount - ActionItem.Amount > 0)
						{
							inventory.SetAt(SourceIndex, inventory.GetAt(SourceIndex) - ActionItem.Amount);
						}
						else
						{
							inventory.SetAt(SourceIndex, InventoryItem.Empty);
						}
					}
					break;
				case EAction.InventoryProducedItem:
					if (inventory.GetAt(SourceIndex).CanAdd(ActionItem))
					{
						if (inventory.GetAt(SourceIndex).Amount == 0)
						{
							inventory.SetAt(SourceIndex, ActionItem);
						}
						else
						{
							inventory.SetAt(SourceIndex, inventory.GetAt(SourceIndex) + ActionItem.Amount);
						}
					}
					break;
				case EAction.InventoryToDraggedItem:
					if (inventory.GetAt(SourceIndex).Contains(ActionItem))
					{
						if (inventory.DraggedItem.CanAdd(ActionItem))
						{
							if (inventory.GetAt(SourceIndex).Amount - ActionItem.Amount > 0)
							{
								inventory.SetAt(SourceIndex, inventory.GetAt(SourceIndex) - ActionItem.Amount);
							}
							else
							{
								inventory.SetAt(SourceIndex, InventoryItem.Empty);
							}
							// An empty dragged item is replaced by ActionItem so that it takes the
							// type; a non-empty one only gains the amount.
							if (inventory.DraggedItem.Amount > 0)
							{
								inventory.DraggedItem += ActionItem.Amount;
							}
							else
							{
								inventory.DraggedItem = ActionItem;
							}
						}
					}
					break;
				case EAction.InventoryToStockpile:
					if (inventory.GetAt(SourceIndex).Contains(ActionItem))
					{
						if (stockpile != null)
						{
							if (inventory.GetAt(SourceIndex).Amount - ActionItem.Amount > 0)
							{
								inventory.SetAt(SourceIndex, inventory.GetAt(SourceIndex) - ActionItem.Amount);
							}
							else
							{
								inventory.SetAt(SourceIndex, InventoryItem.Empty);
							}
							stockpile.Add(ActionItem);
						}
					}
					break;
				case EAction.StockpileToDraggedItem:
					if (stockpile != null && stockpile.Contains(ActionItem))
					{
						if (inventory.DraggedItem.CanAdd(ActionItem))
						{
							if (inventory.DraggedItem.Amount > 0)
							{
								inventory.DraggedItem += ActionItem.Amount;
							}
							else
							{
								inventory.DraggedItem = ActionItem;
							}
							stockpile.TryRemove(ActionItem);
						}
					}
					break;
				case EAction.StockpileToInventory:
					//if we have the items in the stockpile
					if (stockpile != null && stockpile.Contains(ActionItem))
					{
						//see if we can add them to our inventory
						if (inventory.TryAdd(ActionItem.Type, ActionItem.Amount))
						{
							//if so remove them from the stockpile
							stockpile.TryRemove(ActionItem);
						}
					}
					break;
				// Swaps without any checks, so an empty dragged item or an empty slot simply
				// trades places.
				case EAction.SwapInventoryDragged:
					InventoryItem temp = inventory.DraggedItem;
					inventory.DraggedItem = inventory.GetAt(GoalIndex);
					inventory.SetAt(GoalIndex, temp);
					break;
				// Here SourceIndex acts as a multiplier: each requirement and the first result are
				// scaled by it. For example, 3 crafts of a recipe needing 2 planks need 6.
				case EAction.MadeRecipe:
					Recipes.Recipe recipe;
					if (ServerManager.RecipeStorage.TryGetRecipe(Key, out recipe))
					{
						// Crafting is skipped when the scaled first result cannot join the dragged
						// item.
						if (recipe.Results.Count > 0 && !inventory.DraggedItem.CanAdd(recipe.Results[0].AsItem * SourceIndex))
						{
							break;//something is wrong, probably an inventory mod intervened.
						}
						else
						{
							bool hasRequirements = true;
							for (int i = 0; i < recipe.Requirements.Count; i++)
							{
								InventoryItem item = recipe.Requirements[i] * SourceIndex;
								int aInventory = inventory.GetAmount(item.Type);
								// A requirement passes when the inventory and stockpile together
								// cover it; with no stockpile, the inventory alone must cover it.
								// This guarantees the stockpile is non-null whenever the removal
								// loop below touches it.
								if (aInventory < item.Amount && (stockpile == null || stockpile.AmountContained(item.Type) < item.Amount - aInventory))
								{	//we don't have enough stuff; abort
									hasRequirements = false;
									break;
								}
							}
							if (hasRequirements)
							{
								//from here on out, none of the 'can we' modifier operations should interact;
								//that's why we don't do one big loop here
								for (int j = 0; j < recipe.Requirements.Count; j++)
								{
									InventoryItem item = recipe.Requirements[j] * SourceIndex;
									int iInventory = inventory.GetAmount(item.Type);
									// The inventory is used first and the stockpile covers the
									// rest. For example, needing 6 with 4 in the inventory removes
									// 4 there and 2 from the stockpile.
									if (iInventory >= item.Amount)
									{
										inventory.TryRemove(item.Type, item.Amount);
										continue;
									}
									else if (iInventory > 0)
									{
										inventory.TryRemove(item.Type, iInventory);
										stockpile.TryRemove(item.Type, item.Amount - iInventory);
									}
									else
									{
										stockpile.TryRemove(item.Type, item.Amount);
									}
								}
								// Results go to the dragged item: it is set when empty, and
								// otherwise its amount grows.
								if (inventory.DraggedItem.Amount <= 0)
								{
									inventory.DraggedItem = recipe.Results[0].AsItem * SourceIndex;
								}
								else
								{
									inventory.DraggedItem = inventory.DraggedItem + (recipe.Results[0].Amount * SourceIndex);
								}
							}
						}
					}
					break;
				// Unknown types still get their ActionID acknowledged but return before the
				// stockpile is sent.
				default:
					Log.WriteWarning("Unhandled EAction type {0} from player {1}", ActionType, player.Name);
					using (Welremex.ByteBuilder builder = Welremex.ByteBuilder.Get())
					{
						builder.Write(Shared.Networking.ClientMessageType.NP_InvDelSync);
						builder.WriteVariable(this.ActionID);

						NetworkWrapper.Send(builder, player);
					}
					return;
			}

			using (Welremex.ByteBuilder builder = Welremex.ByteBuilder.Get())
			{
				builder.Write(Shared.Networking.ClientMessageType.NP_InvDelSync);
				builder.WriteVariable(this.ActionID);

				NetworkWrapper.Send(builder, player);
			}
			player.SendStockpileInventory(stockpile);
		}
	}
}
