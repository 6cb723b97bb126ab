/*
 * Drives storm effects from the current stage, all through static state. Update eases a global
 * post-processing volume toward a per-stage target weight and expires the lightning flash and
 * bolt. Weather sets the game's weather sequence at most once per 30 seconds, and RestoreWeather
 * undoes it. Lightning plays queued thunder and schedules strikes, each of which flashes a
 * directional light and, when near, draws a bolt and queues thunder delayed by distance. Siren,
 * SirenTick and StopSiren manage one looping source that follows the player, and Reset switches
 * all of it off.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace EndOfTheWorld
{
	/// <summary>
	/// Orange, ash-heavy sky → storms → lightning. Each visual has its own despawn rule — a
	/// bolt that was never removed stays lit forever, which is the first thing that gets
	/// noticed in a night that's supposed to be dark.
	/// </summary>
	internal static class Sky
	{
		/// <summary>
		/// Created lazily by EnsureGrade, and _gradeFailed stops it retrying once creation has
		/// thrown.
		/// </summary>
		static Volume _vol;
		static ColorAdjustments _ca;
		static WhiteBalance _wb;
		static Vignette _vig;
		static bool _gradeFailed;
		/// <summary>
		/// Current blend, which Update moves toward its target at 0.05 per unscaled second, so a
		/// fade from 0 to 1 takes 20 s.
		/// </summary>
		static float _weight;

		static float _nextWeather, _nextStrike;

		/// <summary>
		/// Timers are zeroed so the next Weather and Lightning calls act at once, and _weatherSet
		/// is cleared, so a later RestoreWeather does nothing.
		/// </summary>
		public static void Reset()
		{
			if (_vol != null) { _vol.weight = 0f; _vol.enabled = false; }
			_weight = 0f; _nextStrike = 0f; _nextWeather = 0f; _weatherSet = false;
			StopSiren();
			if (_bolt != null) _bolt.SetActive(false);
			if (_flash != null) _flash.enabled = false;
		}

		/// <summary>
		/// Each parameter is given a neutral value, so while the weight is still low the blend
		/// starts from an unchanged picture.
		/// </summary>
		static void EnsureGrade()
		{
			if (_vol != null || _gradeFailed) return;
			try
			{
				var profile = ScriptableObject.CreateInstance<VolumeProfile>();
				// Nothing in a scene refers to this profile as an asset, so this flag keeps
				// Unity's unused-asset cleanup from unloading it.
				profile.hideFlags = HideFlags.DontUnloadUnusedAsset;

				_ca = profile.Add<ColorAdjustments>(overrides: false);
				_wb = profile.Add<WhiteBalance>(overrides: false);
				_vig = profile.Add<Vignette>(overrides: false);

				_ca.colorFilter.Override(Color.white);
				_ca.saturation.Override(0f);
				_ca.contrast.Override(0f);
				_ca.postExposure.Override(0f);
				_wb.temperature.Override(0f);
				_wb.tint.Override(0f);
				_vig.color.Override(new Color(0.25f, 0.02f, 0f));
				_vig.intensity.Override(0f);
				_vig.smoothness.Override(0.6f);

				// Same mask the main camera uses, so these overrides actually reach it.
				int layer = 0;
				try
				{
					var cam = Camera.main;
					var d = cam != null ? cam.GetComponent<UniversalAdditionalCameraData>() : null;
					int mask = d != null ? d.volumeLayerMask.value : 1;
					// Takes the lowest set bit of the mask, so mask 1 gives layer 0 and mask
					// 0b1000 gives layer 3, while an empty mask or any exception leaves layer 0.
					for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }
				}
				catch { }

				var go = new GameObject("EOTW_Grade") { layer = layer };
				Object.DontDestroyOnLoad(go);
				_vol = go.AddComponent<Volume>();
				_vol.isGlobal = true;
				// Priority 60 lets this volume win over lower-priority global volumes that
				// override the same settings.
				_vol.priority = 60f;
				_vol.weight = 0f;
				_vol.sharedProfile = profile;
			}
			catch (System.Exception e)
			{
				// Never retried after this, so the sky simply stays ungraded.
				_gradeFailed = true;
				EotwCore.Warn("The orange sky is not available: " + e.Message);
			}
		}

		/// <summary>
		/// Must run every frame, because the flash and bolt only switch off here.
		/// </summary>
		public static void Update(Stage st, bool night)
		{
			float want = 0f;
			if (EotwCore.SkyTint)
			{
				switch (st)
				{
					// Warning ramps with stage progress, so a progress of 0.5 gives 0.35 + 0.15 =
					// 0.5.
					case Stage.Warning: want = 0.35f + 0.3f * Arc.StageProgress; break;
					case Stage.Storm: want = 0.75f; break;
					case Stage.Riots: want = 0.85f; break;
					case Stage.Infection: want = 0.95f; break;
					case Stage.Final: want = 1f; break;
					default: want = 0f; break;
				}
			}
			_weight = Mathf.MoveTowards(_weight, want, Time.unscaledDeltaTime * 0.05f);

			// The volume is disabled only after the weight has faded out and the target is zero,
			// and EnsureGrade is skipped on this path, so nothing is built until a tint is first
			// wanted.
			if (_weight <= 0.001f && want <= 0f)
			{
				if (_vol != null && _vol.enabled) { _vol.weight = 0f; _vol.enabled = false; }
			}
			else
			{
				EnsureGrade();
				if (_vol != null)
				{
					if (!_vol.enabled) _vol.enabled = true;
					_vol.weight = _weight;
					// The palette is written every frame, so a switch into or out of feverNight
					// changes colours at once while only the weight eases.
					bool feverNight = night && (st == Stage.Infection || st == Stage.Final);
					var tintTo = feverNight ? new Color(1f, 0.62f, 0.55f) : new Color(1f, 0.78f, 0.56f);
					_ca.colorFilter.value = tintTo;
					_ca.saturation.value = feverNight ? -8f : 12f;
					_ca.contrast.value = feverNight ? 28f : 22f;
					_ca.postExposure.value = feverNight ? -0.35f : -0.1f;
					_wb.temperature.value = feverNight ? 18f : 42f;
					_wb.tint.value = feverNight ? 12f : 4f;
					_vig.intensity.value = feverNight ? 0.42f : 0.3f;
					_vig.color.value = feverNight ? new Color(0.35f, 0f, 0f) : new Color(0.2f, 0.06f, 0f);
				}
			}

			// Runs whether or not SkyTint is on, so the flash and bolt still expire.
			UpdateFlash();
		}

		static bool _weatherSet;
		/// <summary>
		/// The game rolls a weather sequence every few minutes and keeps it; leaving EOTW's
		/// storm running overwrites it. Put it back when EOTW lets go — but only if it set
		/// one, so it never fights a game that already moved on.
		/// </summary>
		public static void Weather(Stage st)
		{
			// Throttled to one attempt per 30 unscaled seconds, whatever the outcome.
			if (Time.unscaledTime < _nextWeather) return;
			_nextWeather = Time.unscaledTime + 30f;

			// Warning stays overcast until GameMinute reaches 900, then moves to rain.
			string seq = st switch
			{
				Stage.Warning => (HoldTheFort.FortifyApi.GameMinute >= 15 * 60) ? "lightraintoheavyrain" : "overcast",
				Stage.Storm or Stage.Riots or Stage.Infection or Stage.Final => "heavyrain",
				_ => null,
			};
			// Warning still sets weather when StormStrength is zero or below, but later stages do
			// not.
			if (seq == null || (EotwCore.StormStrength <= 0f && st != Stage.Warning)) return;

			try
			{
				var em = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Weather.EnvironmentManager>.Instance;
				if (em == null) return;
				string was = null;
				// If reading the current id fails, was stays null and the set goes ahead.
				try { was = em._currentWeatherSequence != null ? em._currentWeatherSequence.Id : null; } catch { }
				// Already on the wanted sequence, so nothing is set and _weatherSet keeps its
				// earlier value.
				if (was == seq) return;
				em.SetWeatherSequence(seq);
				_weatherSet = true;
				EotwCore.Msg($"Weather: {was ?? "?"} -> {seq}.");
			}
			catch (System.Exception e) { EotwCore.ErrorOnce("weather", e); }
		}

		public static void RestoreWeather()
		{
			// The flag is cleared before the call, so only the first call after a Weather change
			// acts, and a non-host just drops the flag.
			if (!_weatherSet) return;
			_weatherSet = false;
			try
			{
				var em = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Weather.EnvironmentManager>.Instance;
				if (em != null && HoldTheFort.FortifyApi.IsHost) em.SetRandomWeatherSequence();
			}
			catch { }
		}

		/// <summary>
		/// Pending thunder sounds, each with its due time, clip, volume and strike position.
		/// </summary>
		static readonly System.Collections.Generic.List<(float at, string clip, float vol, Vector3 pos)> Thunder = new();

		public static void Lightning(Stage st)
		{
			float str = EotwCore.StormStrength;
			if (str <= 0f) return;
			float now = Time.unscaledTime;

			// Walks backwards so RemoveAt does not skip the entry after a removed one, and only
			// the near clip is played at its world position.
			for (int i = Thunder.Count - 1; i >= 0; i--)
				if (now >= Thunder[i].at) { var th = Thunder[i]; Thunder.RemoveAt(i); if (th.clip == "thunder_near") Sfx.At(th.pos, th.clip, th.vol, 400f); else Sfx.Ui(th.clip, th.vol); }

			if (now < _nextStrike) return;

			float minGap, maxGap;
			switch (st)
			{
				// Before 60% of Warning there are no strikes, and the check is repeated in 30 s.
				case Stage.Warning: if (Arc.StageProgress < 0.6f) { _nextStrike = now + 30f; return; } minGap = 25f; maxGap = 60f; break;
				case Stage.Storm: minGap = 5f; maxGap = 14f; break;
				case Stage.Final: minGap = 5f; maxGap = 12f; break;
				default: minGap = 10f; maxGap = 26f; break;
			}
			// The gap is divided by strength floored at 0.3, so strength 2 halves a Storm gap of
			// 5–14 s, and strength 0.1 stretches the default 26 s maximum to about 87 s.
			_nextStrike = now + UnityEngine.Random.Range(minGap, maxGap) / Mathf.Max(0.3f, str);
			Strike(st);
		}

		public static void Strike(Stage st)
		{
			if (Gfx.Cam() == null) return;
			Vector3 p = Gfx.PlayerPos();
			// A near strike has a 22% chance in Storm or Final and 12% otherwise, and lands 25–70
			// m away instead of 250–1200 m, in a random horizontal direction.
			bool near = UnityEngine.Random.value < (st == Stage.Storm || st == Stage.Final ? 0.22f : 0.12f);
			float d = near ? UnityEngine.Random.Range(25f, 70f) : UnityEngine.Random.Range(250f, 1200f);
			float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
			Vector3 strikePos = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;

			// A near flash peaks at 4.5, which is the value FlashAmount maps to 1.
			Flash(near ? 4.5f : UnityEngine.Random.Range(0.8f, 2.2f));

			if (near)
			{
				try
				{
					// The ray starts 200 m up and travels 400 m, so ground within 200 m either
					// side is found. The default layers leave out Unity's Ignore Raycast layer.
					if (Physics.Raycast(strikePos + Vector3.up * 200f, Vector3.down, out var hit, 400f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
						strikePos = hit.point;
				}
				catch { }
				Bolt(strikePos);
				// Delay at 340 m/s, so a strike 50 m away is heard after about 0.15 s.
				Thunder.Add((Time.unscaledTime + d / 340f, "thunder_near", 1f, strikePos));
				World.OnLightningStrike(strikePos);
			}
			else
			{
				// The delay is capped at 3.5 s, and volume falls linearly from 0.85 toward 0.35 at
				// 1200 m, so 600 m gives 0.6.
				Thunder.Add((Time.unscaledTime + Mathf.Min(d / 340f, 3.5f), UnityEngine.Random.value < 0.5f ? "thunder_far1" : "thunder_far2", Mathf.Lerp(0.85f, 0.35f, d / 1200f), strikePos));
			}
		}

		static Light _flash;
		static float _flashUntil, _flashPeak, _flashStart;

		/// <summary>
		/// The light is created once and reused, and each call rerolls its angle and restarts the
		/// 0.55 s window, cutting off any flash still running.
		/// </summary>
		static void Flash(float peak)
		{
			try
			{
				if (_flash == null)
				{
					var go = new GameObject("EOTW_LightningFlash");
					Object.DontDestroyOnLoad(go);
					go.transform.rotation = Quaternion.Euler(70f, 30f, 0f);
					_flash = go.AddComponent<Light>();
					_flash.type = LightType.Directional;
					_flash.color = new Color(0.82f, 0.86f, 1f);
					_flash.shadows = LightShadows.None;
					_flash.intensity = 0f;
					_flash.enabled = false;
				}
				_flash.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(50f, 80f), UnityEngine.Random.Range(0f, 360f), 0f);
				_flashStart = Time.unscaledTime;
				_flashUntil = Time.unscaledTime + 0.55f;
				_flashPeak = peak;
				_flash.enabled = true;
			}
			catch { }
		}

		static void UpdateFlash()
		{
			float now = Time.unscaledTime;
			if (_flash != null && _flash.enabled)
			{
				if (now > _flashUntil) { _flash.intensity = 0f; _flash.enabled = false; }
				else
				{
					float t = now - _flashStart;
					// Two pulses come first: full brightness until 0.06 s, 0.15 until 0.12 s, 0.8
					// until 0.2 s and 0.1 until 0.26 s. Then a linear fade runs from 0.5 to 0 at
					// 0.55 s, so t = 0.4 gives about 0.26.
					float shape = t < 0.06f ? 1f : t < 0.12f ? 0.15f : t < 0.2f ? 0.8f : t < 0.26f ? 0.1f :
						Mathf.Clamp01(1f - (t - 0.26f) / 0.29f) * 0.5f;
					_flash.intensity = _flashPeak * shape;
				}
			}
			// The bolt hides 0.22 s after the last Bolt call.
			if (_bolt != null && _bolt.activeSelf && now > _boltUntil)
				_bolt.SetActive(false);
		}

		/// <summary>0–1 flash brightness, for anything that wants to react to it.</summary>
		public static float FlashAmount => _flash != null && _flash.enabled ? Mathf.Clamp01(_flash.intensity / 4.5f) : 0f;

		static GameObject _bolt;
		static LineRenderer _boltLine;
		static float _boltUntil;

		static void Bolt(Vector3 ground)
		{
			try
			{
				if (_bolt == null)
				{
					_bolt = new GameObject("EOTW_Bolt");
					Object.DontDestroyOnLoad(_bolt);
					_boltLine = _bolt.AddComponent<LineRenderer>();
					_boltLine.material = Gfx.Unlit("bolt", new Color(0.85f, 0.9f, 1f, 1f));
					_boltLine.widthMultiplier = 0.9f;
					_boltLine.positionCount = 18;
					_boltLine.useWorldSpace = true;
					_boltLine.shadowCastingMode = ShadowCastingMode.Off;
				}
				// The top sits 160 m up and up to 40 m to each side, and the line has 18 points.
				Vector3 top = ground + new Vector3(UnityEngine.Random.Range(-40f, 40f), 160f, UnityEngine.Random.Range(-40f, 40f));
				for (int i = 0; i < 18; i++)
				{
					float t = i / 17f;
					Vector3 pt = Vector3.Lerp(top, ground, t);
					// Only interior points are jittered, by up to 6 m scaled from 1 at the top to
					// 0.3 at the ground, so the end points stay exact and the bolt meets the
					// strike point.
					if (i > 0 && i < 17)
						pt += new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f)) * (1f - t * 0.7f);
					_boltLine.SetPosition(i, pt);
				}
				_bolt.SetActive(true);
				_boltUntil = Time.unscaledTime + 0.22f;
			}
			catch { }
		}

		static AudioSource _siren;
		static float _sirenUntil;

		public static void Siren(float seconds)
		{
			if (!EotwCore.Sirens) return;
			try
			{
				Vector3 p = Gfx.PlayerPos() + new Vector3(90f, 30f, 60f);
				// An existing source is reused and replayed if it stopped, so repeated calls never
				// stack sirens.
				if (_siren == null) _siren = Sfx.At(p, "siren", 0.55f, 600f, loop: true);
				if (_siren != null) { _siren.transform.position = p; _siren.minDistance = 60f; if (!_siren.isPlaying) _siren.Play(); }
				// The end time is replaced, not extended, so a shorter call can cut a longer siren
				// short.
				_sirenUntil = Time.unscaledTime + seconds;
			}
			catch { }
		}

		public static void SirenTick()
		{
			if (_siren != null)
			{
				// Once its time is up the siren is destroyed, not paused, and the next Siren call
				// creates a new one.
				if (Time.unscaledTime > _sirenUntil) { StopSiren(); return; }
				Vector3 p = Gfx.PlayerPos();
				_siren.transform.position = p + new Vector3(90f, 30f, 60f);
			}
		}

		public static void StopSiren()
		{
			// The whole GameObject is destroyed, and the field is nulled even if Destroy throws.
			try { if (_siren != null) Object.Destroy(_siren.gameObject); } catch { }
			_siren = null;
		}
	}
}
