/*
 * A room package that carries a hardware category and an item index. Its text and install time
 * depend on whether the category starts with "Special". Opening it writes the item into the
 * computer's hardware and drops it from the room's inside list.
 */
using UnityEngine;

public class UPackage : MonoBehaviour
{
	public string Category { get; set; }
	public int Item { get; set; }
	public string Description
	{
		get
		{
			if (Category.StartsWith("Special"))
				return BBS.Service.Market.GetDescription(Category, Item)[0];
			else
				return Category + ": " + BBS.Service.Market.GetDescription(Category, Item)[1];
		}
	}
	public int InstallTime
	{
		get
		{
			if (Category.StartsWith("Special"))
				return 15;
			else
				return 60;
		}
	}

	public void Open()
	{
		URoomSceneRoot.Instance.Computer.Computer.Hardware[Category] = Item;
		// System.Tuple compares by component values, so a new tuple with the same category and
		// item matches the stored entry.
		URoomSceneRoot.Instance.Computer.Computer.Room.PackagesInside.Remove(new System.Tuple<string,int>(Category, Item));
		this.gameObject.SetActive(false);
	}

	public void Show(string category, int item)
	{
		Category = category;
		Item = item;
		this.gameObject.SetActive(true);
	}
}
