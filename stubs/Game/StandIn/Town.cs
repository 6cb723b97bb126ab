// The town the game would load, built in code: the player at the edge of town with cash and a
// product in hand, townspeople who buy, police, the four kinds of people the mod must never take,
// buildings with doors (some of them shops), street lamps, parked cars, the property the player
// owns, the four road checkpoints, the managers and the items the registry knows.
using System.Collections.Generic;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;

namespace GameStandIn
{
    public static class Town
    {
        private static readonly string[] Names =
        {
            "Anna", "Ben", "Carla", "Dan", "Eve", "Frank", "Gina", "Hank", "Iris", "Jack",
            "Kim", "Leo", "Mia", "Ned", "Olga", "Pete", "Quinn", "Rosa", "Sam", "Tina",
            "Uma", "Vic", "Wes", "Xena", "Yuri", "Zoe", "Abe", "Bea", "Cal", "Dot",
        };

        // Name, centre, and which way its door faces.
        private static readonly (string name, Vector3 at, float yaw)[] Buildings =
        {
            ("Corner Mart", new Vector3(-20f, 0f, 30f), 180f), ("Hardware Store", new Vector3(25f, 0f, 30f), 180f),
            ("Pharmacy", new Vector3(-20f, 0f, 70f), 0f), ("Diner", new Vector3(25f, 0f, 70f), 0f),
            ("Pawn Shop", new Vector3(70f, 0f, 10f), 270f), ("Laundromat", new Vector3(-70f, 0f, 10f), 90f),
            ("12 Oak Street", new Vector3(-110f, 0f, 60f), 90f), ("14 Oak Street", new Vector3(-110f, 0f, 110f), 90f),
            ("3 Elm Street", new Vector3(110f, 0f, 60f), 270f), ("7 Elm Street", new Vector3(110f, 0f, 110f), 270f),
            ("21 Pine Road", new Vector3(0f, 0f, 150f), 180f), ("30 Pine Road", new Vector3(60f, 0f, -30f), 270f),
        };

        private static readonly (CheckpointManager.ECheckpointLocation loc, Vector3 at, float yaw)[] Checkpoints =
        {
            (CheckpointManager.ECheckpointLocation.Highway, new Vector3(0f, 0f, -180f), 0f),
            (CheckpointManager.ECheckpointLocation.HwyWestEntrance, new Vector3(-200f, 0f, 60f), 90f),
            (CheckpointManager.ECheckpointLocation.DockEntrance, new Vector3(-150f, 0f, -60f), 90f),
            (CheckpointManager.ECheckpointLocation.HwyUtahEntrance, new Vector3(200f, 0f, 60f), 270f),
        };

        public static readonly Vector3 PlayerStart = new Vector3(0f, 0f, -60f);
        public static readonly Vector3 Home = new Vector3(12f, 0f, -72f);

        /// <summary>Destroys the scene: everything not kept on load.</summary>
        internal static void Unload()
        {
            foreach (var g in GameObject.Live.ToArray())
                if (g != null && g.transform.parent == null && !g.KeepOnLoad) Object.DestroyImmediate(g);
            NPCManager.NPCRegistry.Clear();
            Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
        }

        internal static void Build(float cash)
        {
            Items();
            var managers = new GameObject("Managers");
            managers.AddComponent<MoneyManager>().cashBalance = cash;
            managers.AddComponent<EnvironmentManager>();
            var cars = managers.AddComponent<VehicleManager>();
            var checkpoints = managers.AddComponent<CheckpointManager>();

            var player = new GameObject("Player");
            player.transform.position = PlayerStart;
            player.AddComponent<Player>();
            player.AddComponent<PlayerHealth>();
            player.AddComponent<PlayerCrimeData>();
            player.AddComponent<NetworkObject>();
            player.AddComponent<Phone>();
            var inv = player.AddComponent<PlayerInventory>();
            inv.Slots[0].ItemInstance = new ProductItemInstance { Definition = Registry.GetItem("homegrown"), Quantity = 10, Amount = 1 };
            var eye = new GameObject("Camera");
            eye.transform.SetParent(player.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<PlayerCamera>().Camera = eye.AddComponent<Camera>();

            var home = new GameObject("Your place");
            home.transform.position = Home;
            var prop = home.AddComponent<Il2CppScheduleOne.Property.Property>();
            prop.PropertyName = "Your place";
            var bounds = home.AddComponent<BoxCollider>();
            bounds.size = new Vector3(8f, 4f, 8f);
            bounds.center = new Vector3(0f, 2f, 0f);
            prop.propertyBoundsColliders = new[] { bounds };
            Il2CppScheduleOne.Property.Property.OwnedProperties.Add(prop);

            foreach (var (name, at, yaw) in Buildings)
            {
                var b = new GameObject(name);
                b.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
                var building = b.AddComponent<NPCEnterableBuilding>();
                building.BuildingName = name;
                var door = new GameObject("Door");
                door.transform.SetParent(b.transform, false);
                door.transform.localPosition = new Vector3(0f, 0f, building.HalfSize);
                var access = new GameObject("AccessPoint");
                access.transform.SetParent(door.transform, false);
                access.transform.localPosition = new Vector3(0f, 0f, 1.5f);
                var d = door.AddComponent<StaticDoor>();
                d.AccessPoint = access.transform;
                building.Doors = new[] { d };
            }

            // Street lamps every 50 m across the town.
            for (float x = -150f; x <= 150f; x += 50f)
                for (float z = -50f; z <= 200f; z += 50f)
                {
                    var lamp = new GameObject("StreetLamp");
                    lamp.transform.position = new Vector3(x, 5f, z);
                    lamp.AddComponent<Light>().range = 18f;
                }

            int c = 0;
            foreach (var at in new[] { new Vector3(-40f, 0f, 20f), new Vector3(40f, 0f, 20f), new Vector3(-40f, 0f, 80f), new Vector3(40f, 0f, 80f),
                                       new Vector3(0f, 0f, 110f), new Vector3(80f, 0f, 50f), new Vector3(-80f, 0f, 50f), new Vector3(18f, 0f, -60f) })
            {
                var car = new GameObject("Car " + ++c);
                car.transform.position = at;
                var v = car.AddComponent<LandVehicle>();
                v.IsPlayerOwned = c == 8;
                cars.AllVehicles.Add(v);
            }

            foreach (var (loc, at, yaw) in Checkpoints)
            {
                var g = new GameObject("Checkpoint " + loc);
                g.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
                checkpoints.Checkpoints[loc] = g.AddComponent<RoadCheckpoint>();
            }

            var all = Object.FindObjectsOfType<NPCEnterableBuilding>();
            for (int i = 0; i < Names.Length; i++)
            {
                // Two in three out on the streets, the rest at home indoors.
                float a = i * 2.4f, r = 25f + 4f * i;
                var at = new Vector3(Mathf.Cos(a) * r, 0f, 60f + Mathf.Sin(a) * r * 0.9f);
                var n = Person<NPC>(Names[i], "townsperson_" + i, at);
                var cu = n.gameObject.AddComponent<Customer>();
                cu.Spend = 100f + 25f * (i % 5);
                if (i % 3 == 2) { n.CurrentBuilding = all[i % all.Length]; n.transform.position = n.CurrentBuilding.transform.position; n.SetVisible(false); }
            }
            string[] cops = { "Reyes", "Walsh", "Novak", "Price" };
            Vector3[] beats = { new Vector3(0f, 0f, 50f), new Vector3(-40f, 0f, 100f), new Vector3(60f, 0f, 40f), new Vector3(-60f, 0f, -10f) };
            for (int i = 0; i < cops.Length; i++) Person<PoliceOfficer>(cops[i], "officer_" + i, beats[i]);
            Person<Employee>("Ivan", "employee", Home + new Vector3(2f, 0f, 2f));
            Person<Dealer>("Marco", "dealer", new Vector3(40f, 0f, -40f)).gameObject.AddComponent<Customer>();
            Person<Supplier>("Lena", "supplier", new Vector3(-50f, 0f, 130f));
            Person<CartelGoon>("Goon", "cartel_goon", new Vector3(130f, 0f, 0f));
        }

        private static T Person<T>(string first, string id, Vector3 at) where T : NPC, new()
        {
            var g = new GameObject(first);
            g.transform.position = at;
            g.AddComponent<NPCHealth>();
            g.AddComponent<NPCMovement>();
            g.AddComponent<NPCBehaviour>();
            g.AddComponent<CombatBehaviour>();
            g.AddComponent<NPCInventory>();
            g.AddComponent<NetworkObject>();
            var n = g.AddComponent<T>();
            n.FirstName = first;
            n.ID = id;

            var sched = new GameObject("Schedule");
            sched.transform.SetParent(g.transform, false);
            sched.AddComponent<NPCScheduleManager>().Home = at;
            var resp = new GameObject("Responses");
            resp.transform.SetParent(g.transform, false);
            resp.AddComponent<NPCResponses>();

            var body = new GameObject("Avatar");
            body.transform.SetParent(g.transform, false);
            var avatar = body.AddComponent<Avatar>();
            var hips = Bone("Hips", body.transform, 1f);
            var spine1 = Bone("Spine1", hips, 0.15f);
            var spine2 = Bone("Spine2", spine1, 0.2f);
            Bone("Head", spine2, 0.3f);
            var shoulder = Bone("LeftShoulder", spine2, 0.15f, -0.15f);
            var upper = Bone("LeftUpperArm", shoulder, 0f, -0.1f);
            Bone("LeftForearm", upper, -0.28f);
            avatar.HipBone = hips;
            avatar.LeftShoulder = shoulder;

            NPCManager.NPCRegistry.Add(n);
            return n;
        }

        private static Transform Bone(string name, Transform parent, float up, float side = 0f)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(side, up, 0f);
            return g.transform;
        }

        // Every item the mod asks the registry for, and the player's product.
        private static void Items()
        {
            if (Registry.Items.Count > 0) return;
            foreach (var (id, name) in new[]
            {
                ("m1911mag", "M1911 Magazine"), ("revolvercylinder", "Revolver Cylinder"), ("shotgunshell", "Shotgun Shell"),
                ("paracetamol", "Paracetamol"), ("energydrink", "Energy Drink"), ("cuke", "Soda"), ("donut", "Donut"),
                ("banana", "Banana"), ("battery", "Battery"), ("gasoline", "Gasoline"), ("flumedicine", "Flu Medicine"),
                ("chili", "Chili"), ("pumpshotgun", "Pump Shotgun"), ("m1911", "M1911"),
            })
                Registry.Items[id] = new ItemDefinition { ID = id, Name = name };
            Registry.Items["homegrown"] = new ProductDefinition { ID = "homegrown", Name = "Home Grown", MarketValue = 35f, Price = 40f };
        }
    }
}
