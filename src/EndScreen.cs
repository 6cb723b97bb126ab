using System;
using System.Collections.Generic;
using HoldTheFort;
using UnityEngine;
using S1API.Money;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppInterop.Runtime.InteropTypes;

namespace EndOfTheWorld
{
    // The one screen the whole mod uses. World start/end, the emergency-radio
    // status screen, survivor trade at a fort, the curfew bribe and the ending
    // choice. It draws through HoldTheFort's FortifyApi.
    internal static class EndScreen
    {
        private enum Mode { None, Begin, Status, Trade, Bribe, Ending, ConfirmQuit }
        private static Mode _mode = Mode.None;
        private static Fort _fort;
        private static string _note;
        private static float _openedAt;
        private static bool _pendingOpen;
        private static Mode _pendingMode;

        public static bool Open => _mode != Mode.None;
        /// <summary>
        /// Also drops a queued open, so a Show issued before a reset cannot open the menu on the
        /// next Tick.
        /// </summary>
        public static void Reset() { if (Open) Close(); _pendingOpen = false; }

        // Closes the phone if it is open and defers opening the menu to the
        // next Tick, so the phone has already let go of input by then.
        private static void Show(Mode m)
        {
            // Any failure to close the phone is ignored, and the menu is queued anyway.
            try
            {
                Phone phone = PlayerSingleton<Phone>.Instance;
                if (phone != null && phone.IsOpen)
                    phone.SetIsOpen(false);
            }
            catch { }
            // Opening is only queued here; the mode takes effect on the next Tick. Until then Draw
            // still sees the old mode.
            _pendingOpen = true;
            _pendingMode = m;
            // Each new screen starts without the previous screen's message.
            _note = null;
        }

        public static void Tick()
        {
            if (!_pendingOpen) return;
            _pendingOpen = false;
            _mode = _pendingMode;
            // Starts the Escape grace period checked in Draw.
            _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu("eotw");
        }

        public static void Close()
        {
            // Closing twice is harmless: CloseMenu is only called while a mode is set.
            if (_mode == Mode.None) return;
            _mode = Mode.None;
            // Cleared so a later Trade screen cannot draw a stale fort; DrawTrade closes itself
            // when this is null.
            _fort = null;
            FortifyApi.CloseMenu("eotw");
        }

        public static void OpenMain()
        {
            SaveData s = State.S;
            if (!s.Active) { Show(Mode.Begin); return; }
            if (s.Ending == "choose") { Show(Mode.Ending); return; }
            Show(Mode.Status);
        }

        public static void OpenTrade(Fort f) { _fort = f; Show(Mode.Trade); }
        public static void OpenBribe() { Show(Mode.Bribe); }
        public static void OpenEnding() { Show(Mode.Ending); }

        // -------------------------------------------------------------- draw

        private static float S => Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);

        public static void Draw()
        {
            if (_mode == Mode.None) return;
            // Escape is ignored for the first 0.3 s after Tick opens the menu, so a key press that
            // lands right at opening does not close it at once. Unscaled time keeps this working
            // when the game's time scale is changed.
            if (FortifyApi.KeyDown(KeyCode.Escape) && Time.unscaledTime - _openedAt > 0.3f) { Close(); return; }

            float s = S, w = Screen.width, h = Screen.height;
            FortifyApi.UiFill(new Rect(0, 0, w, h), new Color(0.03f, 0.01f, 0f, 0.82f));
            // The panel is 900x760 at 1080p and scales with S, but always leaves 20 px on each
            // side. Example: a 720-high screen gives 720/1080 = 0.67, clamped to 0.7, so the panel
            // is 630x532.
            float pw = Mathf.Min(900 * s, w - 40), ph = Mathf.Min(760 * s, h - 40);
            Rect p = new Rect((w - pw) / 2f, (h - ph) / 2f, pw, ph);
            FortifyApi.UiFill(p, new Color(0.09f, 0.06f, 0.05f, 0.97f));
            FortifyApi.UiFrame(p, new Color(0.90f, 0.40f, 0.10f), 3f);
            FortifyApi.UiFill(new Rect(p.x, p.y, p.width, 70 * s), new Color(0.35f, 0.08f, 0.03f));
            FortifyApi.UiText(new Rect(p.x, p.y, p.width, 70 * s), "END OF THE WORLD", Mathf.RoundToInt(40 * s), new Color(1f, 0.7f, 0.3f), TextAnchor.MiddleCenter, true);

            // Body starts under the 70*s header with a 20*s gap, has a 30*s side inset and ends
            // 20*s above the panel bottom.
            Rect body = new Rect(p.x + 30 * s, p.y + 90 * s, p.width - 60 * s, p.height - 110 * s);
            try
            {
                switch (_mode)
                {
                    case Mode.Begin: DrawBegin(body, s); break;
                    case Mode.Status: DrawStatus(body, s); break;
                    case Mode.Trade: DrawTrade(body, s); break;
                    case Mode.Bribe: DrawBribe(body, s); break;
                    case Mode.Ending: DrawEnding(body, s); break;
                    case Mode.ConfirmQuit: DrawConfirmQuit(body, s); break;
                }
            }
            catch (Exception e) { EotwCore.ErrorOnce("screen " + _mode, e); Close(); }
        }

        private static readonly Color Text = new Color(0.95f, 0.90f, 0.84f);
        private static readonly Color Dim = new Color(0.75f, 0.68f, 0.60f);
        private static readonly Color Hot = new Color(1f, 0.55f, 0.20f);
        private static readonly Color Bad = new Color(1f, 0.35f, 0.30f);

        /// <summary>
        /// Height is in 1080p units and scaled by S; y moves down by that scaled height, so
        /// consecutive calls stack.
        /// </summary>
        private static float Line(Rect body, ref float y, string text, int size, Color c, float height, bool bold = false,
            TextAnchor a = TextAnchor.UpperLeft)
        {
            float s = S;
            FortifyApi.UiText(new Rect(body.x, y, body.width, height * s), text, Mathf.RoundToInt(size * s), c, a, bold);
            y += height * s;
            return y;
        }

        private static bool Button(Rect r, string label, bool enabled = true)
        {
            return FortifyApi.UiButton(r, label, enabled, false, Mathf.RoundToInt(18 * S));
        }

        // ------------------------------------------------------------ screens

        private static void DrawBegin(Rect b, float s)
        {
            float y = b.y;
            Line(b, ref y, "Begin the end of the world in THIS save?", 26, Hot, 44, true);

            string about = "Over about " + EotwCore.TotalDays + " in-game days Hyland Point falls apart: warning " +
                           "signs, then storms and blackouts, then riots with everyone armed and the police shooting " +
                           "curfew breakers, then the infection: zombie waves every night, coming for your Fortify " +
                           "Your Base places. Survive the final horde night, then evacuate or restore the town.";
            Line(b, ref y, about, 17, Text, 130);

            Line(b, ref y, "What to know:", 18, Hot, 30, true);
            Line(b, ref y, "- It only happens in this save, and only from now on. Your other saves are never touched.", 16, Text, 26);
            Line(b, ref y, "- Townspeople become zombies, killers, rioters and survivors for a while. When it ends everyone is given back as they were and the town recovers.", 16, Text, 48);
            Line(b, ref y, "- You can end it early from this screen at any time. Nothing is saved until the game saves.", 16, Text, 26);
            Line(b, ref y, "- Settings: " + EotwCore.DaysPerStage + " day(s) per stage, " + EotwCore.InfectionNights + " zombie nights + the final night, cops: " + EotwCore.CopLethality + (EotwCore.NoKill ? ", no-kill mode" : "") + ". Change them in MelonPreferences.cfg (End Of The World).", 15, Dim, 48);
            if (!string.IsNullOrEmpty(_note))
                Line(b, ref y, _note, 16, Bad, 30);

            float bw = 300 * s, bh = 54 * s, by = b.yMax - bh;
            if (Button(new Rect(b.x, by, bw, bh), "BEGIN THE END")) { World.Begin(); Close(); }
            if (Button(new Rect(b.xMax - bw, by, bw, bh), "Not now")) Close();
        }

        private static void DrawStatus(Rect b, float s)
        {
            float y = b.y;
            Stage st = Arc.Now;
            string when = st == Stage.After ? "AFTER THE END"
                : (!Arc.WaveNight ? ("DAY " + Arc.Day + " OF " + EotwCore.TotalDays)
                : (!Arc.FinalNight ? ("NIGHT " + Arc.NightNumber)
                : ("NIGHT " + Arc.NightNumber + ": THE HORDE")));
            Line(b, ref y, when, 34, Hot, 50, true);
            Line(b, ref y, Arc.Name(st) + "   |   " + Arc.NextEventText(), 18, Text, 32);
            Line(b, ref y, "Hyland Point: " + World.CensusText(), 16, Dim, 28);
            Line(b, ref y, "Power: " + Power.DarkCount + " of " + Power.DistrictCount + " districts dark   |   Fires: " + Fires.Count +
                           "   |   Martial law: " + (Cops.MartialLaw ? "yes" : "no") + (Cops.Bribed ? " (you paid off a checkpoint today)" : ""), 16, Dim, 28);
            Line(b, ref y, "Nights survived: " + State.S.NightsSurvived + "   |   Infected down: " + State.S.ZombiesDown + "   |   Forts helped: " + State.S.Helped + "   |   With you: " + Allies.Count, 16, Dim, 34);

            Line(b, ref y, "EMERGENCY RADIO", 18, Hot, 30, true);
            int shown = 0;
            foreach (string m in Radio.Log)
            {
                // At most eight radio lines are shown, taken in the order Radio.Log enumerates
                // them.
                if (shown++ >= 8) break;
                Line(b, ref y, m, 15, Text, 25);
            }

            float bw = 260 * s, bh = 50 * s, by = b.yMax - bh;
            if (Button(new Rect(b.x, by, bw, bh), "Close")) Close();
            // These switch screens in place rather than through Show, so the menu stays open
            // without waiting a Tick.
            if (State.S.Ending == "choose" && Button(new Rect(b.x + bw + 20 * s, by, bw, bh), "Choose the ending")) _mode = Mode.Ending;
            if (Button(new Rect(b.xMax - bw, by, bw, bh), "End it now")) _mode = Mode.ConfirmQuit;

            if (FortifyApi.DevKeys)
                DrawDev(new Rect(b.x, by - s * 60, b.width, 46 * s), s);
        }

        private static void DrawDev(Rect r, float s)
        {
            // Five buttons separated by four 10*s gaps, so 40*s is removed before dividing.
            float bw = (r.width - 40 * s) / 5;
            // Each call returns the next slot and advances i, so the call order sets left-to-right
            // placement.
            int i = 0; Rect Slot() { Rect rr = new Rect(r.x + i * (bw + 10 * s), r.y, bw, r.height); i++; return rr; }
            if (Button(Slot(), "Dev: next day")) World.DevNextDay();
            if (Button(Slot(), "Dev: 7:55 PM")) World.DevTime(1955);
            if (Button(Slot(), "Dev: wave now")) { Arc.DevWaveNow(); Close(); }
            if (Button(Slot(), "Dev: strike")) Sky.Strike(Stage.Storm);
            if (Button(Slot(), "Dev: final day")) World.DevJumpTo(Stage.Final);
        }

        private static void DrawConfirmQuit(Rect b, float s)
        {
            float y = b.y;
            Line(b, ref y, "End it now?", 28, Hot, 50, true);
            Line(b, ref y, "The storms clear, the power comes back, the fires go out and everyone the end took is given back as they were. You can begin it again later.", 18, Text, 90);
            float bw = 300 * s, bh = 54 * s, by = b.yMax - bh;
            if (Button(new Rect(b.x, by, bw, bh), "Yes, end it")) { World.Recover("You called it off."); Close(); }
            if (Button(new Rect(b.xMax - bw, by, bw, bh), "No, keep going")) _mode = Mode.Status;
        }

        private static void DrawTrade(Rect b, float s)
        {
            Fort f = _fort;
            if (f == null) { Close(); return; }
            float y = b.y;
            float cash = 0;
            // If the balance cannot be read, cash stays 0 and every paid button is disabled.
            try { cash = Money.GetCashBalance(); } catch { }

            if (f.Hostile)
            {
                Line(b, ref y, "The fort at " + f.Name, 26, Hot, 44, true);
                // A hostile fort can be looted once it has fallen or nobody in it is still up.
                bool down = f.Fallen || f.UpCount == 0;
                Line(b, ref y, down ? "They're down. What they had is yours." : "They're shooting at you. Take them down first.", 18, Text, 40);
                if (down && !f.Looted && Button(new Rect(b.x, y + 10 * s, 360 * s, 52 * s), "Take their supplies"))
                {
                    // Set before any item is given, so the loot button disappears even when
                    // nothing fits.
                    f.Looted = true;
                    List<string> taken = new List<string>();
                    // Four independent random picks: the same good can come up more than once, and
                    // picks that cannot be given are skipped.
                    for (int n = 0; n < 4; n++)
                    {
                        var gd = Goods[UnityEngine.Random.Range(0, Goods.Length)];
                        if (Loot.Give(gd.id, gd.amount, out string what)) taken.Add(what);
                    }
                    _note = taken.Count > 0 ? "You took: " + string.Join(", ", taken) : "Your pockets are full.";
                }
                if (!string.IsNullOrEmpty(_note))
                {
                    // Leaves room for the loot button above before the message.
                    y += 80 * s;
                    Line(b, ref y, _note, 16, Dim, 30);
                }
                if (Button(new Rect(b.xMax - 260 * s, b.yMax - 50 * s, 260 * s, 50 * s), "Leave")) Close();
                return;
            }

            // Forts you helped charge 60%. Example: the 160 magazine costs 96.
            float discount = f.Helped ? 0.6f : 1f;
            Line(b, ref y, "Survivors at " + f.Name, 26, Hot, 40, true);
            Line(b, ref y, f.Helped ? "\"You helped us through the night. Best prices for you.\"" : "\"Cash only. Or product, if you've got it: we'll pay double.\"", 17, Text, 30);
            Line(b, ref y, "Your cash: $" + cash.ToString("N0"), 16, Dim, 34);

            float bw = (b.width - 20 * s) / 2f, bh = 46 * s;
            for (int i = 0; i < Goods.Length; i++)
            {
                var gd = Goods[i];
                int price = Mathf.RoundToInt(gd.price * discount);
                // Two columns: i % 2 picks the column and i / 2 the row.
                Rect r = new Rect(b.x + (i % 2) * (bw + 20 * s), y + (i / 2) * (bh + 10 * s), bw, bh);
                bool can = cash >= price;
                // Cash is only taken once Loot.Give succeeds. On failure its message is shown, or
                // a default when it gives none.
                if (Button(r, gd.label + "   $" + price, can)) { if (Loot.Give(gd.id, gd.amount, out string what)) { try { Money.ChangeCashBalance(-price, true, true); } catch { } _note = "Bought " + what + "."; } else _note = what ?? "No room in your pockets."; }
            }
            // Reserves three rows, which fits the six goods in two columns.
            y += 3 * (bh + 10 * s) + 10 * s;

            if (Button(new Rect(b.x, y, bw, bh), "Sell them 1 of the product in your hand")) _note = SellProduct();
            // Helped forts give a survivor for free; others charge 400. No more than two allies
            // are allowed at once.
            int fee = f.Helped ? 0 : 400;
            bool canTakeOne = Allies.Count < 2 && cash >= fee;
            // The fee is only charged when Recruit succeeds.
            if (Button(new Rect(b.x + bw + 20 * s, y, bw, bh), Allies.Count >= 2 ? "Two are already with you" : "Take one with you  " + (fee == 0 ? "(free)" : "$" + fee), canTakeOne)) { if (Survivors.Recruit(f)) { if (fee > 0) { try { Money.ChangeCashBalance(-fee, true, true); } catch { } } _note = "One of them grabs a gun and comes with you."; } else _note = "Nobody can be spared right now."; }
            y += bh + 16 * s;
            if (!string.IsNullOrEmpty(_note)) Line(b, ref y, _note, 16, Hot, 30);

            if (Button(new Rect(b.xMax - 260 * s, b.yMax - 50 * s, 260 * s, 50 * s), "Leave")) Close();
        }

        /// <summary>
        /// id and amount go to Loot.Give; price is the base before the helped-fort discount.
        /// </summary>
        private static readonly (string label, string id, int amount, int price)[] Goods =
        {
            ("9mm magazine", "m1911mag", 1, 160), ("Revolver cylinder", "revolvercylinder", 1, 160),
            ("Shotgun shells x4", "shotgunshell", 4, 140), ("Painkillers x2", "paracetamol", 2, 60),
            ("Energy drinks x2", "energydrink", 2, 40), ("Cukes x2", "cuke", 2, 30)
        };

        private static string SellProduct()
        {
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                HotbarSlot slot = inv != null ? inv.equippedSlot : null;
                ItemInstance item = slot?.ItemInstance;
                ProductItemInstance pi = item?.TryCast<ProductItemInstance>();
                if (pi == null) return "Hold some product in your hand first.";
                // Used when the definition cannot be read; otherwise the higher of market value
                // and price, never below 20.
                float price = 60f;
                try
                {
                    ProductDefinition pd = pi.Definition.TryCast<ProductDefinition>();
                    if (pd != null) price = Mathf.Max(Mathf.Max(pd.MarketValue, pd.Price), 20f);
                }
                catch { }
                int qty = 1; try { qty = Mathf.Max(1, pi.Amount); } catch { }
                float total = Mathf.Round(price * qty * 2f);
                // One unit is taken from the equipped slot before the cash is paid.
                slot.ChangeQuantity(-1, false);
                Money.ChangeCashBalance(total, true, true);
                return "They paid $" + total.ToString("N0") + ". \"Worth every cent right now.\"";
            }
            catch (Exception e) { EotwCore.ErrorOnce("sell", e); return "They don't want that."; }
        }

        private static void DrawBribe(Rect b, float s)
        {
            float y = b.y;
            float cash = 0; try { cash = Money.GetCashBalance(); } catch { }
            // Flat 300 up to day 3, then 150 more per day. Example: day 5 costs 300 + 150*2 = 600.
            int fee = 300 + 150 * Mathf.Max(0, Arc.Day - 3);
            Line(b, ref y, "Martial law checkpoint", 26, Hot, 44, true);
            Line(b, ref y, Cops.Bribed ? "\"We've got an understanding. Stay out of our sights tonight anyway.\"" : "\"Curfew's at nine and my boys shoot anything that moves. Unless they've been told not to. $" + fee + " and they won't see you tonight.\"", 18, Text, 80);
            Line(b, ref y, "\"And word is the infection started out east. If you hear the radio say evacuate: you head for the convoy, you don't stop.\"", 16, Dim, 60);
            if (!string.IsNullOrEmpty(_note)) Line(b, ref y, _note, 16, Hot, 30);
            float bw = 320 * s, bh = 52 * s, by = b.yMax - bh;
            // The pay button is hidden once the checkpoint has been bribed.
            if (!Cops.Bribed)
            {
                if (Button(new Rect(b.x, by, bw, bh), "Pay $" + fee, cash >= fee)) { try { Money.ChangeCashBalance(-fee, true, true); } catch { } Cops.Bribe(); _note = "He pockets it without looking at you."; }
            }
            if (Button(new Rect(b.xMax - 260 * s, by, 260 * s, bh), "Leave")) Close();
        }

        private static void DrawEnding(Rect b, float s)
        {
            float y = b.y;
            Line(b, ref y, "YOU SURVIVED THE FINAL NIGHT", 30, Hot, 50, true);
            Line(b, ref y, "Hyland Point is finished, or it isn't. That's up to you now.", 18, Text, 40);

            float half = (b.width - 30 * s) / 2f;
            Rect left = new Rect(b.x, y + 10 * s, half, 230 * s);
            Rect right = new Rect(b.x + half + 30 * s, y + 10 * s, half, 230 * s);

            FortifyApi.UiFill(left, new Color(0.15f, 0.08f, 0.05f));
            FortifyApi.UiFill(right, new Color(0.15f, 0.08f, 0.05f));
            FortifyApi.UiText(new Rect(left.x + 14 * s, left.y + 10 * s, left.width - 28 * s, 40 * s), "EVACUATE", Mathf.RoundToInt(24 * s), Hot, TextAnchor.UpperLeft, true);
            FortifyApi.UiText(new Rect(left.x + 14 * s, left.y + 54 * s, left.width - 28 * s, 170 * s), World.EvacDescription(), Mathf.RoundToInt(16 * s), Text, TextAnchor.UpperLeft, false);
            FortifyApi.UiText(new Rect(right.x + 14 * s, right.y + 10 * s, right.width - 28 * s, 40 * s), "RESTORE THE TOWN", Mathf.RoundToInt(24 * s), Hot, TextAnchor.UpperLeft, true);
            FortifyApi.UiText(new Rect(right.x + 14 * s, right.y + 54 * s, right.width - 28 * s, 170 * s), "Restart the three emergency generators around town (marked on your screen). The infected will come for you while you work. When the power's back, the town is cleared and the world recovers.", Mathf.RoundToInt(16 * s), Text, TextAnchor.UpperLeft, false);

            float by = left.yMax + 16 * s;
            // The ending is passed to World as the string "evacuate" or "restore".
            if (Button(new Rect(left.x, by, half, 54 * s), "Evacuate")) { World.ChooseEnding("evacuate"); Close(); }
            if (Button(new Rect(right.x, by, half, 54 * s), "Restore the town")) { World.ChooseEnding("restore"); Close(); }

            // Closes without choosing; OpenMain keeps returning to this screen while Ending is
            // "choose".
            if (Button(new Rect(b.xMax - 260 * s, b.yMax - 50 * s, 260 * s, 50 * s), "Decide later")) Close();
        }
    }
}
