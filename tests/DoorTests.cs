/*
 * Plays rounds in chosen map modes, then walks the level generator's children and each module's
 * prop switches to check which doors, door parts and blockers remain. CheckDoors asserts the door
 * count on every module side and returns the number of closed sides, which the merged-map test
 * compares with the number of "Blocker" children. The room-flag test switches from master to
 * client by leaving and rejoining one Photon room, and edits the room's custom properties between
 * rounds. The last test builds small GameObject trees and calls the plug-in's door helpers by
 * reflection.
 */
using System.Collections.Generic;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs 9, 10, 11 and 15: doors and blockers, connect objects, the room flag and the debug dump.
    public class DoorTests : Host
    {
        /// <summary>
        /// Key in the room's custom properties that the tests read, overwrite and remove to steer
        /// the plug-in.
        /// </summary>
        private const string Flag = "SV_Maps_Active";
        /// <summary>
        /// The four sides every module is checked on.
        /// </summary>
        private static readonly ModulePropSwitch.Connection[] Sides =
        {
            ModulePropSwitch.Connection.Top, ModulePropSwitch.Connection.Right, ModulePropSwitch.Connection.Bottom, ModulePropSwitch.Connection.Left
        };

        // Checks every side of every module: cleaned sides have lost their doors, the others keep them.
        private int CheckDoors(bool cleaned)
        {
            int closedSides = 0;
            foreach (Module module in world.Modules())
            {
                foreach (ModulePropSwitch.Connection side in Sides)
                {
                    bool closed = !IsOpen(module, side);
                    closedSides += closed ? 1 : 0;
                    // A closed side must have no doors left when cleaned is true. Otherwise each
                    // side keeps exactly one. DoorsLeft returns -1 when no switch faces that side,
                    // so a module missing a switch fails either way.
                    Assert.Equal(cleaned && closed ? 0 : 1, DoorsLeft(module, side));
                }
            }
            // The caller compares this total with the blockers, so three closed sides across all
            // modules must give exactly three blockers.
            return closedSides;
        }

        /// <summary>
        /// Asserts that each connect object has its component and a last child named "Threshold",
        /// then counts every other child as a remaining door part.
        /// </summary>
        private static int DoorFramesLeft()
        {
            int frames = 0;
            foreach (GameObject connect in LevelChildren("Connect Object"))
            {
                Assert.NotNull(connect.GetComponent<ModuleConnectObject>());
                Assert.Equal("Threshold", connect.transform.GetChild(connect.transform.childCount - 1).name);
                // Subtracting one leaves the threshold out, so a connect object stripped down to
                // its threshold adds 0.
                frames += connect.transform.childCount - 1;
            }
            return frames;
        }

        [Fact]
        public void MergedMapsLoseOuterDoorsAndGetOneBlockerOnEachClosedSide()
        {
            Modes("AllRandom");
            // NewWorld(0) makes the round count zero completed levels before it is played.
            NewWorld(0).PlayRound(1f);
            int closedSides = CheckDoors(true);
            // Blockers are direct children of the level parent, one for each closed side of each
            // module.
            Assert.Equal(closedSides, LevelChildren("Blocker").Count);
            // A keyword name alone is no door: every sign still stands.
            foreach (Module module in world.Modules())
            {
                int signs = 0;
                foreach (Transform part in module.GetComponentsInChildren<Transform>(true))
                {
                    signs += part.name == "Door Sign" ? 1 : 0;
                }
                // Signs are counted with inactive parts included, because the true argument is
                // passed.
                Assert.Equal(4, signs);
            }

            // The start module receives its connections again, with false passed where the other
            // arguments pass its current state. Engine.Step advances the world once, so any extra
            // blocker would exist before the recount.
            Module first = world.Modules().Find(module => module.First);
            first.ModuleConnectionSet(first.ConnectingTop, false, first.ConnectingRight, first.ConnectingLeft, true);
            Engine.Step();
            // A repeat call adds no blocker, and the start module's bottom never gets one.
            Assert.Equal(closedSides, LevelChildren("Blocker").Count);
        }

        [Fact]
        public void ConnectObjectsOnMergedMapsLoseTheirDoorParts()
        {
            Modes("AllRandom");
            NewWorld(0).PlayRound(1f);
            // Without this check, a level with no connect objects would pass the zero total
            // trivially.
            Assert.NotEmpty(LevelChildren("Connect Object"));
            Assert.Equal(0, DoorFramesLeft());
        }

        [Fact]
        public void VanillaRoundsAndTheDoorSwitchLeaveDoorsAlone()
        {
            Modes("Vanilla");
            NewWorld(0).PlayRound(1f);
            // With cleaned set to false, every side must keep exactly one door, whether it is open
            // or closed.
            CheckDoors(false);
            Assert.Empty(LevelChildren("Blocker"));
            // Equal totals mean the door parts add up to one for each connect object.
            Assert.Equal(LevelChildren("Connect Object").Count, DoorFramesLeft());

            Modes("AllRandom");
            // Merged mode with this switch off must leave the doors and add no blockers. The same
            // world is reused for the second round.
            Set("RemoveOuterDoorObjects", false);
            world.PlayRound(1f);
            CheckDoors(false);
            Assert.Empty(LevelChildren("Blocker"));
        }

        [Fact]
        public void TheMasterSharesTheRoomFlagAndClientsFollowIt()
        {
            // Creating the room makes this process its master, so the plug-in writes the flag
            // itself.
            PhotonNetwork.CreateRoom("flag");
            Modes("AllRandom");
            NewWorld(0).PlayRound(1f);
            Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties[Flag]);
            // The presence update keeps the flag in line with the round.
            PhotonNetwork.CurrentRoom.CustomProperties[Flag] = false;
            // A false written by hand must be overwritten with true again while the round is
            // merged.
            world.Run.UpdateSteamRichPresence();
            Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties[Flag]);
            Modes("Vanilla");
            world.PlayRound(1f);
            // A vanilla round as master writes false.
            Assert.Equal(false, PhotonNetwork.CurrentRoom.CustomProperties[Flag]);

            // A client cleans doors only while the master's flag is true, and never writes it.
            PhotonNetwork.CurrentRoom.CustomProperties[Flag] = true;
            // Leaving and rejoining the same room makes the rest of the test run as a client.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.JoinRoom("flag");
            Modes("AllRandom");
            world.PlayRound(1f);
            // The true left in the properties before rejoining makes the client clean the doors.
            CheckDoors(true);
            Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties[Flag]);
            PhotonNetwork.CurrentRoom.CustomProperties[Flag] = false;
            world.PlayRound(1f);
            CheckDoors(false);
            // With the key removed, doors stay and the client does not recreate the entry.
            PhotonNetwork.CurrentRoom.CustomProperties.Remove(Flag);
            world.PlayRound(1f);
            CheckDoors(false);
            Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(Flag));
        }

        [Fact]
        public void TheDebugDumpLogsEveryPoolOnceASession()
        {
            Set("DebugLog", true);
            // Capture collects everything the world load writes to the console.
            string log = Capture(() => NewWorld());
            Assert.Contains("[MivaLia][Dump] RUN-ROTATION[3] name=Level - Manor narrative=Manor", log);
            Assert.Contains("Level - Museum / Normal2 (3): Museum/Module - Double Column, Museum/Module - Split Column Display, Museum/Module - Cooling Center", log);
            Assert.Contains("[MivaLia][Dump] SHOP[0] name=Level - Shop", log);
            Assert.Contains("[MivaLia][Dump] ARENA[0] name=Level - Arena", log);
            Assert.Contains("prefab[0]: Arctic/Blocker", log);
            world.Destroy();
            // A second world in the same process prints no dump lines, so the dump runs once per
            // process.
            Assert.DoesNotContain("[Dump]", Capture(() => NewWorld()));
        }

        /// <summary>
        /// With a null parent the part is a root object. Each listed component type is added in
        /// order.
        /// </summary>
        private static GameObject Part(string name, GameObject parent, params System.Type[] components)
        {
            GameObject part = new GameObject(name);
            if (parent != null)
            {
                part.transform.parent = parent.transform;
            }
            foreach (System.Type component in components)
            {
                part.AddComponent(component);
            }
            return part;
        }

        [Fact]
        public void ADoorNeedsMoreThanAKeywordNameAndItsAssemblyGoesUpToTheBoundary()
        {
            // Calls the plug-in's static IsLikelyDoorObject on a single part.
            System.Func<GameObject, bool> isDoor = part => (bool)Call("IsLikelyDoorObject", part);
            // The name alone fails, and so does Wall with a collider. The other three pair a name
            // with a collider, a grab object or a joint, and are accepted.
            Assert.False(isDoor(Part("Door Sign", null)));
            Assert.False(isDoor(Part("Wall", null, typeof(Collider))));
            Assert.True(isDoor(Part("Gate", null, typeof(Collider))));
            Assert.True(isDoor(Part("Hatch", null, typeof(PhysGrabObject))));
            Assert.True(isDoor(Part("Panel", null, typeof(SpringJoint))));

            GameObject root = Part("Not Connected", null);
            GameObject frame = Part("Door Frame", root);
            GameObject door = Part("Leaf", frame, typeof(PhysGrabHinge));
            // Climbing from the leaf stops at the child just below the given boundary: frame when
            // the boundary is root, and the leaf itself when the boundary is frame.
            Assert.Same(frame, Call("GetDoorDestroyTarget", door, root.transform));
            Assert.Same(door, Call("GetDoorDestroyTarget", door, frame.transform));
            // A connect object within the assembly stops the climb on connect objects only.
            GameObject helper = Part("Door Helper", frame, typeof(ModuleConnectObject));
            GameObject inner = Part("Leaf", helper, typeof(PhysGrabHinge));
            // The connect variant stops at the leaf because its parent holds a
            // ModuleConnectObject. The plain variant still climbs to frame.
            Assert.Same(inner, Call("GetConnectDoorDestroyTarget", inner, root.transform));
            Assert.Same(frame, Call("GetDoorDestroyTarget", inner, root.transform));
            // Destroying the root takes the whole built tree with it.
            Object.Destroy(root);
        }
    }
}
