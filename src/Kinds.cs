using UnityEngine;

namespace EndOfTheWorld
{
	/// <summary>
	/// The arc's stages, in the order they come: Cops, Loot, World and Arc compare them with &lt; and
	/// &gt;=. Touched sits between None and Warning; StageOf never returns it.
	/// </summary>
	internal enum Stage { None, Touched, Warning, Storm, Riots, Infection, Final, After }

	/// <summary>Whose side an actor is on. The infected are the zombies.</summary>
	internal enum Side { Zombie, Killer, Rioter, Survivor, Ally, Infected = Zombie }

	/// <summary>What kind of actor within its side. A plain infected is a Normal zombie.</summary>
	internal enum Kind { Normal, Brute, Runner, Leader, Infected = Normal }

	internal static class Vec
	{
		/// <summary>The vector laid flat on the ground: y = 0.</summary>
		public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
	}
}
