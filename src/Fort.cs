/*
 * Holds one fort's positions, flags, timers, spot count and occupant list, while UpCount walks
 * People on every read to count members on the Survivor side that are not dormant and are up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EndOfTheWorld
{
	sealed class Fort
	{
		public string Key;
		public string Name;
		public Vector3 Door, Out, Crate;
		public GameObject Root;
		public bool Hostile, Fallen, Helped, Looted;
		public float NextCheck;
		public float FellAt;
		/// <summary>When the walls last took a hit.</summary>
		public float AttackedAt;
		public int Spots;
		public readonly List<Actor> People = new();

		public int UpCount
		{
			get
			{
				int n = 0;
				foreach (var a in People) if (a.Side == Side.Survivor && !a.Dormant && a.Up) n++;
				return n;
			}
		}
	}
}
