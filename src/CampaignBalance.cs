/*
 * Builds a thirty-night enemy campaign from authored group tables, turns it into native Wave and
 * Spawn objects, and marks keepbreaker units as they spawn. BaselineNights pass through three
 * static stages in text order: AddTentacleRamp trades ordinary units for E Thing groups,
 * ShapeClosingAssault retimes nights 27 to 30 and carves out escort columns, and ScaleNight
 * resizes every group by EnemyDifficulty's percent. The first two stages throw if a night's unit
 * total changes. BuildWaveCampaign converts Nights into Waves, splitting each reward over its
 * groups and recording keep-assault spawns in a shared dictionary. A Harmony patch on Spawn.Update
 * uses that dictionary to find each newly spawned keepbreaker, retarget it and count it, and
 * DescribeObjectives and ObjectivesValid report those counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace Ixlaza
{
    /*
     * Thirty-night authored campaign.
     *
     * Routes:
     *   West ground/archers: west-low / west-high / west-ridge
     *   East ground/archers: east-low / east-high / east-ridge
     *   Flyers: air-north and air-south
     *   Tentacles: added from night ten onward
     *
     * No catapults before night eleven.
     */
    internal static class CampaignBalance
    {
        /// <summary>
        /// BuildWaveCampaign throws unless Nights has exactly this many entries, and
        /// AddTentacleRamp's totals table holds one entry per night.
        /// </summary>
        internal const int NightCount = 30;
        internal const int StartingGold = 12;
        internal const string Revision = "30-night stepped enemy ramp; regular tentacles from night ten";

        /// <summary>
        /// Route keys looked up in the routes dictionary given to BuildWave. The "west-" and
        /// "east-" prefixes are how AddTentacleRamp and ShapeClosingAssault pick a side, so a new
        /// ground route needs one of them to be eligible as a donor.
        /// </summary>
        private const string WL = "west-low";
        private const string WH = "west-high";
        private const string WR = "west-ridge";
        private const string EL = "east-low";
        private const string EH = "east-high";
        private const string ER = "east-ridge";
        /// <summary>
        /// ShapeClosingAssault treats only these two routes as air routes when it retimes flyers,
        /// furies and windboats.
        /// </summary>
        private const string AN = "air-north";
        private const string AS = "air-south";

        /// <summary>
        /// One spawn column: Count units of Enemy on Route, the first after Delay seconds and the
        /// rest every Interval seconds. Enemy must be a key of the prefab dictionary and Route a
        /// key of the route dictionary, or BuildWave throws. KeepAssault marks groups whose units
        /// the Spawn.Update patch retargets as they appear.
        /// </summary>
        internal readonly struct Group
        {
            internal readonly string Enemy;
            internal readonly string Route;
            internal readonly int Count;
            internal readonly float Delay;
            internal readonly float Interval;
            internal readonly bool Elite;
            internal readonly bool KeepAssault;

            /// <summary>
            /// Parameters run enemy, count, route, which differs from the field order; every helper
            /// below passes its arguments in this order.
            /// </summary>
            internal Group(
                string enemy,
                int count,
                string route,
                float delay,
                float interval,
                bool elite,
                bool keepAssault = false)
            {
                Enemy = enemy;
                Count = count;
                Route = route;
                Delay = delay;
                Interval = interval;
                Elite = elite;
                KeepAssault = keepAssault;
            }
        }

        /// <summary>
        /// An authored night: warning text, a gold reward that BuildWave splits across the groups,
        /// and the groups themselves. The totals below are recomputed from Groups on every read.
        /// </summary>
        internal sealed class Night
        {
            internal readonly string Warning;
            internal readonly int Reward;
            internal readonly Group[] Groups;
            /// <summary>
            /// The unit budget that AddTentacleRamp and ShapeClosingAssault must keep unchanged,
            /// and the base that ScaleNight scales.
            /// </summary>
            internal int Count { get { return Groups.Sum(g => g.Count); } }
            internal int EliteCount
            {
                get { return Groups.Where(g => g.Elite).Sum(g => g.Count); }
            }
            /// <summary>
            /// Time of the latest single spawn, taken per group as delay plus (count − 1)
            /// intervals. Example: M(8, WL) with its defaults 0 and .65 gives 0 + 7 × .65 = 4.55.
            /// LINQ Max throws on a night with no groups.
            /// </summary>
            internal float LastSpawn
            {
                get { return Groups.Max(g => g.Delay + (g.Count - 1) * g.Interval); }
            }

            /// <summary>
            /// The params array is stored as passed, with no copy.
            /// </summary>
            internal Night(string warning, int reward, params Group[] groups)
            {
                Warning = warning;
                Reward = reward;
                Groups = groups;
            }
        }

        /// <summary>
        /// Alternative night-thirty layout built with the same helpers. Nights derives from
        /// BaselineNights, not from this table.
        /// </summary>
        internal static readonly Night Candidate2Finale = new Night(
            "Night thirty. Break the siege, guard both skies, and hold through the final armored reserve.",
            0,
            O(4, WR, 0f, 9f, true), O(4, ER, 12f, 9f, true),
            M(110, WL), B(52, EL, 8f), X(48, WH, 16f), X(46, EH, 18f),
            B(22, WR, 38f, 1.5f, true), M(38, ER, 48f, .8f, true),
            A(24, WH, 58f, .9f, true), A(22, EH, 70f, .9f, true),
            C(10, WH, 20f), C(10, EH, 36f), H(58, ER, 58f, 1.1f),
            R(116, WR, 100f), B(38, EL, 126f), Q(2, WL, 8f, 12f, true),
            Q(2, EL, 20f, 12f, true), Q(6, WH, 44f), Q(6, EH, 60f),
            F(36, AN, 22f), F(36, AS, 48f), Y(12, AN, 74f, 2.5f),
            Y(12, AS, 90f, 2.5f));

        /// <summary>
        /// Same enemies, counts, routes and elite flags as Candidate2Finale, with most delays
        /// shortened and intervals given explicitly.
        /// </summary>
        internal static readonly Night Candidate3Finale = new Night(
            "Night thirty. Both siege columns arrive under veteran and air cover. Hold a reserve for the riders, furies, and final armor.",
            0,
            O(4, WR, 14f, 1.2f, true), O(4, ER, 16f, 1.2f, true),
            M(110, WL, 0f, .55f), B(52, EL, 0f, .9f), X(48, WH, 8f, .8f), X(46, EH, 10f, .8f),
            B(22, WR, 8f, .9f, true), M(38, ER, 10f, .8f, true),
            A(24, WH, 20f, .8f, true), A(22, EH, 22f, .8f, true),
            C(10, WH, 14f, 2f), C(10, EH, 16f, 2f), H(58, ER, 78f, .6f),
            R(116, WR, 78f, .35f), B(38, EL, 84f, .9f), Q(2, WL, 12f, 1.2f, true),
            Q(2, EL, 14f, 1.2f, true), Q(6, WH, 22f, 2f), Q(6, EH, 24f, 2f),
            F(36, AN, 18f, .8f), F(36, AS, 20f, .8f),
            Y(12, AN, 78f, .9f), Y(12, AS, 80f, .9f));

        /// <summary>
        /// Replaces the opening ogres with elite E Thing pairs on the ridges and adds dark warriors
        /// and windboats, with smaller infantry counts.
        /// </summary>
        internal static readonly Night Candidate4Finale = new Night(
            "Night thirty. Colossal walkers shield veteran siege columns. Windboats attack both skies; keep riders ready to intercept artillery and the final reserve.",
            0,
            T(2, WR, 0f, 2f, true), T(2, ER, 0f, 2f, true),
            M(70, WL, 4f), B(30, EL, 4f, 1.1f), X(32, WH, 10f, .8f),
            X(32, EH, 12f, .8f), B(22, WR, 8f, .9f, true), D(16, ER, 8f, 1.1f, true),
            A(24, WH, 26f, .8f, true), A(22, EH, 28f, .8f, true),
            C(6, WH, 20f, 1.5f, true), C(6, EH, 20f, 1.5f, true),
            H(32, ER, 82f, .7f), R(72, WR, 82f, .4f), B(28, EL, 90f, 1f),
            Q(2, WL, 10f, 2f, true), Q(2, EL, 10f, 2f, true),
            Q(6, WH, 12f, 1.5f, true), Q(6, EH, 12f, 1.5f, true),
            F(24, AN, 8f, .7f), F(24, AS, 8f, .7f),
            W(2, AN, 12f, 3f, true), W(2, AS, 12f, 3f, true),
            Y(6, AN, 82f, .9f, true), Y(6, AS, 82f, .9f, true));

        /// <summary>
        /// Follows Candidate4Finale but moves the E Thing pairs and escorts to the high roads and
        /// the crossbows to the ridges.
        /// </summary>
        internal static readonly Night Candidate5Finale = new Night(
            "Night thirty. Colossal walkers and veteran escorts protect both high-road siege columns. Windboats cover the attack; keep a reserve for the final riders and furies.",
            0,
            T(2, WH, 16f, 2f, true), T(2, EH, 16f, 2f, true),
            M(70, WL, 4f), B(30, EL, 4f, 1.1f), X(32, WR, 10f, .8f),
            X(32, ER, 12f, .8f), B(22, WH, 26f, .9f, true), D(16, EH, 24f, 1.1f, true),
            A(24, WH, 26f, .8f, true), A(22, EH, 28f, .8f, true),
            C(6, WH, 0f, 1.5f, true), C(6, EH, 0f, 1.5f, true),
            H(32, ER, 82f, .7f), R(72, WR, 82f, .4f), B(28, EL, 90f, 1f),
            Q(2, WL, 10f, 2f, true), Q(2, EL, 10f, 2f, true),
            Q(6, WH, 0f, 1.5f, true), Q(6, EH, 0f, 1.5f, true),
            F(24, AN, 8f, .7f), F(24, AS, 8f, .7f),
            W(2, AN, 12f, 3f, true), W(2, AS, 12f, 3f, true),
            Y(6, AN, 82f, .9f, true), Y(6, AS, 82f, .9f, true));

        /// <summary>
        /// Like Candidate5Finale without the late hunterling, racer and barrel-knight groups, and
        /// with closing catapult, ram and E Thing groups added from 40 to 88 seconds.
        /// </summary>
        internal static readonly Night Candidate6Finale = new Night(
            "Night thirty. Veteran siege columns attack both high roads under Windboat cover. Fresh rams and artillery follow; late colossal walkers protect the closing assault. Intercept the engines and keep a reserve at both gates.",
            0,
            T(2, WH, 16f, 2f, true), T(2, EH, 16f, 2f, true),
            M(70, WL, 4f), B(30, EL, 4f, 1.1f), X(32, WR, 10f, .8f),
            X(32, ER, 12f, .8f), B(22, WH, 26f, .9f, true), D(16, EH, 24f, 1.1f, true),
            A(24, WH, 26f, .8f, true), A(22, EH, 28f, .8f, true),
            C(6, WH, 0f, 1.5f, true), C(6, EH, 0f, 1.5f, true),
            Q(2, WL, 10f, 2f, true), Q(2, EL, 10f, 2f, true),
            Q(6, WH, 0f, 1.5f, true), Q(6, EH, 0f, 1.5f, true),
            F(24, AN, 8f, .7f), F(24, AS, 8f, .7f),
            W(2, AN, 12f, 3f, true), W(2, AS, 12f, 3f, true),
            Y(6, AN, 82f, .9f, true), Y(6, AS, 82f, .9f, true),
            C(3, WH, 40f, 1.5f, true), C(3, EH, 40f, 1.5f, true),
            Q(4, WH, 44f, 1.5f, true), Q(4, EH, 44f, 1.5f, true),
            T(1, WH, 88f, 2f, true), T(1, EH, 88f, 2f, true));

        /// <summary>
        /// Authored nights in order, where index i is night i + 1. AddTentacleRamp's totals table,
        /// ShapeClosingAssault's night checks and BuildWave's IndexOf all depend on that order.
        /// Counts here are budgets before scaling. The later stages move units between groups while
        /// keeping each night's total, and ScaleNight then resizes it. Static fields initialize in
        /// text order, so this table must stay above CompositionNights.
        /// </summary>
        internal static readonly Night[] BaselineNights = {
            // 1
            new Night(
                "Western scouts. Establish income and a defense at the west gate.",
                6, M(8, WL)),
    
            // 2
            new Night(
                "The eastern low road is active. Leave a guard on both sides.",
                8, M(10, EL)),
    
            // 3
            new Night(
                "Two western trails: infantry below, archers above.",
                10, M(10, WL), A(4, WH, 8f)),
    
            // 4
            new Night(
                "Riders descend from the east ridge. They reach the gate before the infantry.",
                12, R(8, ER), M(12, EL, 10f)),
    
            // 5
            new Night(
                "West first, east second. Use the warning to move your reserve.",
                14, M(16, WL), A(6, WH, 10f), M(10, EH, 26f)),
    
            // 6
            new Night(
                "Hunters screen an eastern push. Protect the approaches and keep building income.",
                18, H(8, EH, 8f), M(30, EL), A(14, ER, 14f)),
    
            // 7
            new Night(
                "The first ogres march west. Focus your strongest attacks on them.",
                24, M(36, WL), A(18, WH, 10f), O(2, WR, 6f, 5f)),
    
            // 8
            new Night(
                "First northern flyers. Fast eastern pressure masks a western reserve.",
                32, R(28, ER), A(16, EH, 10f), M(32, WL, 32f), F(8, AN, 20f, 1.4f)),
    
            // 9
            new Night(
                "Both gates face sustained attacks. A single army cannot guard everything.",
                40, M(34, WL), A(20, WH, 10f), M(30, EL, 5f), H(10, EH, 18f)),
    
            // 10
            new Night(
                "Eastern ogres; western riders. Upgrade gate defenses before the heavy column arrives.",
                50, O(4, ER, 0f, 5f), M(38, EL), A(22, EH, 10f), R(36, WR, 18f)),
    
            // 11
            new Night(
                "Western siege engines. Ride out while your garrison holds the infantry.",
                64, C(2, WH, 0f, 7f), M(42, WL), A(24, WR, 10f), M(36, EL, 26f),
                H(12, EH, 24f)),
    
            // 12
            new Night(
                "Northern flyers cover three pulses: west vanguard, east siege, then western riders.",
                76, M(44, WL), A(24, WH, 10f), C(2, EH, 0f, 7f),
                M(38, EL, 24f), R(32, WR, 54f), O(4, ER, 16f, 5f), F(14, AN, 34f, 1.4f)),
    
            // 13
            new Night(
                "Battering rams lead the western lines. Hunters flank from the east.",
                88, M(54, WL), A(30, WH, 10f), O(5, WR, 6f, 5f), H(18, EH, 15f),
                M(44, EL, 35f), C(2, WR, 32f, 7f), Q(2, WH, 0f)),
    
            // 14
            new Night(
                "Siege columns on both sides. Scouts and mobile troops can intercept them early.",
                100, C(3, WH, 0f, 7f), C(3, EH, 18f, 7f), M(54, WL), M(48, EL, 14f),
                X(16, ER, 20f, 1.2f), R(36, WR, 48f)),
    
            // 15
            new Night(
                "Armored soldiers and flyers from both skies. Complete your economy and prepare specialized defenses.",
                114, M(40, WL), B(12, WH, 12f, 1.5f), O(6, WR, 8f, 5f),
                M(52, EL, 12f), A(28, EH, 20f), H(20, ER, 32f), C(3, EH, 4f, 7f),
                F(12, AN, 15f, 1.4f), F(12, AS, 40f, 1.4f)),
    
            // 16
            new Night(
                "Red-armored veterans march west. Elites have much greater health and damage.",
                128, M(10, WH, 8f, 1.2f, true), M(58, WL), A(34, WR, 10f), M(56, EL, 14f),
                R(38, ER, 28f), O(6, EH, 0f), C(3, WH, 0f, 7f)),
    
            // 17
            new Night(
                "East-side siege needs attention while western hunters and northern flyers divide your troops.",
                142, C(5, EH, 0f), O(7, ER, 12f, 5f), M(62, EL), X(24, EH, 26f),
                H(28, WH, 8f), M(58, WL, 24f), M(12, WR, 42f, 1.1f, true),
                F(22, AN, 20f, 1.4f)),
    
            // 18
            new Night(
                "Veteran archers cover alternating rider charges. Commit horde control to both roads.",
                156, A(10, WH, 10f, 1.2f, true), R(54, WR), M(60, WL, 18f),
                R(48, ER, 22f), A(40, EH, 18f), B(22, EL, 44f), O(7, EH, 0f), Q(3, WH, 30f)),
    
            // 19
            new Night(
                "The western battering column is heavy; the eastern wave arrives in two pieces.",
                170, O(10, WR, 0f), C(5, WH, 4f, 7f), M(68, WL), X(30, WH, 18f),
                M(60, EL, 20f), M(16, EH, 34f, 1.1f, true), H(32, ER, 28f),
                R(48, EL, 62f), Q(4, ER, 6f, 6f)),
    
            // 20
            new Night(
                "First elite ogre. Break the eastern siege while southern flyers threaten your economy.",
                224, O(1, WR, 0f, 5f, true), O(8, WR, 15f), M(72, WL), A(44, WH, 10f),
                C(6, EH, 0f), B(30, EL, 18f), R(58, ER, 36f), A(32, EH, 38f),
                H(24, WH, 50f), F(24, AS, 28f)),
    
            // 21
            new Night(
                "Four simultaneous approaches, then fresh riders. Build a reserve behind each gate.",
                238, M(72, WL), B(32, EL, 4f), A(42, WH, 10f), X(28, EH, 12f),
                H(32, WR, 8f), H(30, ER, 18f), O(10, WH, 26f), C(6, EH, 8f),
                R(42, WR, 76f), Q(5, WH, 6f, 6f)),
    
            // 22
            new Night(
                "Furies join the flyers. Elite spearheads and rams advance on both fronts.",
                252, M(22, WH, 4f, .9f, true), M(20, EH, 14f, .9f, true),
                M(72, WL), M(70, EL, 12f), A(46, WR, 10f), A(44, ER, 20f),
                O(12, WH, 18f), C(6, EH, 0f), R(64, ER, 66f), Q(6, ER, 8f, 6f),
                F(18, AN, 20f), F(18, AS, 42f), Y(8, AN, 54f, 2.5f)),
    
            // 23
            new Night(
                "Hunters and veterans screen six western siege engines. An eastern second wave follows.",
                266, C(6, WH, 0f, 7f), H(38, WR, 8f), M(24, WL, 10f, .85f, true),
                B(36, WL, 18f), X(36, WH, 22f), M(76, EL, 12f), O(12, ER, 0f),
                A(48, EH, 22f), R(72, ER, 72f), Q(6, WR, 26f)),
    
            // 24
            new Night(
                "Two elite ogres lead the east. Northern air cover protects western artillery.",
                280, O(2, ER, 0f, 7f, true), O(12, EH, 14f), M(80, EL), X(38, EH, 16f),
                C(5, EH, 28f), R(84, WR, 10f), B(36, WL, 20f), A(16, WH, 28f, 1f, true),
                C(5, WH, 0f), H(40, WR, 76f), F(30, AN, 20f), Y(8, AN, 40f, 2.5f)),
    
            // 25
            new Night(
                "Both siege columns are protected. Your mounted attacks and troop positions decide the opening.",
                294, C(7, WH, 0f), C(7, EH, 12f), O(14, WR, 6f), O(12, ER, 20f),
                M(84, WL), B(40, EL, 8f), X(38, WH, 20f), A(52, EH, 30f),
                M(28, WR, 48f, .9f, true), R(88, ER, 80f), H(38, WH, 80f), Q(4, WL, 16f),
                Q(4, EL, 32f)),
    
            // 26
            new Night(
                "A colossal walker takes the western high road. A Windboat joins the southern flyers. Test your siege and sky defenses before stronger versions arrive.",
                308, M(88, WL), M(86, EL, 8f), X(40, WH, 16f), A(54, EH, 18f),
                B(16, WR, 32f, 1.5f, true), M(26, ER, 44f, .85f, true), T(1, WH, 16f, 2f),
                O(14, EH, 12f), H(44, ER, 60f), R(82, WR, 90f), C(7, WH, 64f), Q(8, ER, 30f),
                F(28, AN, 20f), F(28, AS, 40f), Y(10, AS, 60f, 2.5f),
                W(1, AS, 40f, 3f)),
    
            // 27
            new Night(
                "An eastern colossal walker, swift dark warriors, and two elite western catapults. Ride out against the fragile artillery before it settles into range.",
                322, A(20, WH, 8f, .9f, true), A(18, EH, 16f, .9f, true),
                O(1, WR, 0f, 8f, true), T(1, EH, 16f, 2f), O(16, ER, 10f, 5f),
                C(6, WH, 0f), C(2, WH, 0f, 1.5f, true), C(7, EH, 12f),
                B(44, WL), M(60, EL, 12f), D(6, EL, 18f, 1.1f), X(40, WR, 34f),
                H(46, ER, 44f), R(92, WR, 88f),
                B(28, EH, 94f), Q(10, WR, 28f)),
    
            // 28
            new Night(
                "An elite walker and Windboat lead the assault. Later western keepbreakers ignore distant outposts and march toward the keep. Intercept their engine and hold the west gate.",
                336, M(98, WL, 0f, .65f), M(96, EL, 8f, .65f), X(44, WH, 16f),
                X(42, EH, 18f), B(18, WR, 28f, 1.5f, true), M(16, ER, 38f, .8f, true),
                D(4, ER, 38f, 1.1f, true), T(1, WH, 16f, 2f, true), O(12, EH, 10f, 5f),
                T(1, EH, 16f, 2f), C(7, WH, 0f), KA(C(1, WH, 40f, 1.5f, true)), C(8, EH, 30f),
                H(50, ER, 58f, 1.1f), R(100, WR, 100f), Q(4, WL, 12f, 6f),
                KA(Q(2, WH, 44f, 1.5f, true)), Q(6, EL, 24f, 6f), F(32, AN, 20f),
                F(28, AS, 40f), W(1, AS, 40f, 3f, true), Y(14, AN, 58f, 2.5f)),

            // 29
            new Night(
                "Elite walkers on both high roads; Windboats over both skies. Closing keepbreaker engines march for the gates and keep. Tomorrow their column will include colossal walkers: save a reserve and finish your masterworks.",
                350, T(1, WH, 16f, 2f, true), T(1, EH, 16f, 2f, true),
                B(48, WL), M(100, EL, 8f), X(46, WH, 16f),
                A(60, EH, 18f), B(20, WR, 38f, 1.5f, true), A(22, EH, 44f, .9f, true),
                C(7, WH, 0f), KA(C(2, WH, 40f, 1.5f, true)), C(7, EH, 0f),
                KA(C(2, EH, 40f, 1.5f, true)), H(54, ER, 60f), R(108, WR, 100f),
                B(34, EL, 114f), Q(5, WL, 16f, 6f), KA(Q(2, WH, 44f, 1.5f, true)),
                Q(5, EL, 28f, 6f), KA(Q(2, EH, 44f, 1.5f, true)), F(38, AN, 24f),
                W(1, AN, 24f, 3f, true), Y(14, AS, 64f, 2.5f),
                W(1, AS, 64f, 3f, true)),

            // 30
            new Night(
                "Night thirty. Both high roads bring siege and Windboats. The closing keepbreakers march past outposts toward the gates and keep. Intercept their artillery; keep defenders at both gates for the late colossal walkers.",
                0,
                T(2, WH, 16f, 2f, true), T(2, EH, 16f, 2f, true),
                M(70, WL, 4), B(30, EL, 4, 1.1f), X(32, WR, 10, .8f),
                X(32, ER, 12, .8f), B(22, WH, 26, .9f, true), D(16, EH, 24, 1.1f, true),
                A(24, WH, 26, .8f, true), A(22, EH, 28, .8f, true),
                C(6, WH, 0, 1.5f, true), C(6, EH, 0, 1.5f, true),
                Q(2, WL, 10, 2f, true), Q(2, EL, 10, 2f, true),
                Q(6, WH, 0, 1.5f, true), Q(6, EH, 0, 1.5f, true),
                F(24, AN, 8, .7f), F(24, AS, 8, .7f),
                W(2, AN, 12, 3f, true), W(2, AS, 12, 3f, true),
                Y(6, AN, 82, .9f, true), Y(6, AS, 82, .9f, true),
                KA(C(5, WH, 40, 1.5f, true)), KA(C(5, EH, 40, 1.5f, true)),
                KA(Q(4, WH, 44, 1.5f, true)), KA(Q(4, EH, 44, 1.5f, true)),
                KA(T(2, WH, 88, 2f, true)), KA(T(2, EH, 88, 2f, true))),
        };

        /// <summary>
        /// Group helpers. The letter picks the prefab key, and the optional parameters give that
        /// enemy's usual delay and interval. For example, M(10, WH, 8f, 1.2f, true) is ten elite
        /// melee on west-high, starting at 8 s and spaced 1.2 s apart.
        /// </summary>
        private static Group M(int n, string r, float d = 0f, float i = .65f, bool elite = false)
            => new Group("E Melee", n, r, d, i, elite);
        private static Group A(int n, string r, float d = 10f, float i = .8f, bool elite = false)
            => new Group("E Archer", n, r, d, i, elite);
        private static Group R(int n, string r, float d = 0f, float i = .55f, bool elite = false)
            => new Group("E Racer", n, r, d, i, elite);
        private static Group H(int n, string r, float d = 8f, float i = 1.1f, bool elite = false)
            => new Group("E Hunterling", n, r, d, i, elite);
        private static Group O(int n, string r, float d = 12f, float i = 5f, bool elite = false)
            => new Group("E Ogre", n, r, d, i, elite);
        private static Group C(int n, string r, float d = 18f, float i = 7f, bool elite = false)
            => new Group("E Catapult", n, r, d, i, elite);
        private static Group B(int n, string r, float d = 12f, float i = 1.5f, bool elite = false)
            => new Group("E BarrelKnight", n, r, d, i, elite);
        private static Group X(int n, string r, float d = 16f, float i = 1.2f, bool elite = false)
            => new Group("E Crossbow", n, r, d, i, elite);
        private static Group Q(int n, string r, float d = 8f, float i = 6f, bool elite = false)
            => new Group("E Ram", n, r, d, i, elite);
        private static Group F(int n, string r, float d = 20f, float i = 1.4f, bool elite = false)
            => new Group("E Flyer", n, r, d, i, elite);
        private static Group Y(int n, string r, float d = 28f, float i = 2.5f, bool elite = false)
            => new Group("E Fury", n, r, d, i, elite);
        /// <summary>
        /// T, W and D have no default timing, so every call gives delay and interval.
        /// </summary>
        private static Group T(int n, string r, float d, float i, bool elite = false)
            => new Group("E Thing", n, r, d, i, elite);
        private static Group W(int n, string r, float d, float i, bool elite = false)
            => new Group("E Windboat", n, r, d, i, elite);
        private static Group D(int n, string r, float d, float i, bool elite = false)
            => new Group("E Dark Warrior", n, r, d, i, elite);
        /// <summary>
        /// Copies a group with KeepAssault set. BuildWave records its spawn in keepAssaultSpawns,
        /// and the Spawn.Update patch retargets every unit that spawn produces.
        /// </summary>
        private static Group KA(Group group)
            => new Group(group.Enemy, group.Count, group.Route, group.Delay, group.Interval, group.Elite, true);
        // Additive tentacle substitutions retain the authored night budgets.
        internal static readonly Night[] CompositionNights = AddTentacleRamp().Select(ShapeClosingAssault).ToArray();
        /// <summary>
        /// Scales each composed night by its one-based number; these are the nights
        /// BuildWaveCampaign turns into waves. CompositionNights is declared just above, so it is
        /// already set when this runs. Reversing the two declarations would make Select run on
        /// null.
        /// </summary>
        internal static readonly Night[] Nights = CompositionNights.Select((night, index) => ScaleNight(night, index + 1)).ToArray();

        /// <summary>
        /// Gives each night from ten onward a set number of E Thing units. Ordinary ground units
        /// are removed one at a time to pay for them, so each night keeps its total and its last
        /// spawn time.
        /// </summary>
        private static Night[] AddTentacleRamp()
        {
            // Target E Thing units per night, indexed by night − 1: none for nights one to nine,
            // then one, two, three and four, and six on night thirty.
            int[] totals = { 0,0,0,0,0,0,0,0,0,1,1,1,1,2,2,2,2,2,3,3,3,3,3,4,4,4,4,4,4,6 };
            return BaselineNights.Select((night, index) =>
            {
                if (totals[index] == 0) return night;
                // A working copy, so donor groups can be replaced in place without changing the
                // authored array.
                var groups = night.Groups.ToList();
                // Night thirty authors eight E Thing units, which is over its target of six, so
                // its elite ones are converted first. A plain elite group becomes elite ogres of
                // the same size. A keep-assault group keeps one E Thing and turns the rest into
                // keep-assault elite ogres. Its two T(2) groups become O(2), and each KA T(2)
                // becomes KA T(1) plus KA O(1), which leaves two.
                if (index == 29)
                {
                    groups = groups.SelectMany(g => g.Enemy == "E Thing" && g.Elite
                        ? (g.KeepAssault
                            ? new[] { KA(T(1, g.Route, g.Delay, g.Interval, true)),
                                KA(O(g.Count - 1, g.Route, g.Delay, g.Interval, true)) }
                            : new[] { O(g.Count, g.Route, g.Delay, g.Interval, true) })
                        : new[] { g }).ToList();
                }
                int existing = groups.Where(g => g.Enemy == "E Thing").Sum(g => g.Count);
                int missing = totals[index] - existing;
                // A night whose authored E Thing units exceed its target stops here; only night
                // thirty is reduced by the branch above.
                if (missing < 0) throw new InvalidOperationException(
                    "Tentacle target requires an explicit native composition substitution.");
                // One unit is taken for each missing E Thing, alternating west, east, west and so
                // on. The donor is the largest eligible ordinary ground group on that side, with
                // ties going to the earlier group. First throws if that side has none.
                for (int n = 0; n < missing; n++)
                {
                    string side = n % 2 == 0 ? "west-" : "east-";
                    var choice = groups.Select((g, i) => new { g, i })
                        .Where(p => !p.g.Elite && !p.g.KeepAssault && p.g.Count > 2 &&
                            p.g.Route.StartsWith(side, StringComparison.Ordinal) &&
                            (p.g.Enemy == "E Melee" || p.g.Enemy == "E Archer" ||
                             p.g.Enemy == "E BarrelKnight" || p.g.Enemy == "E Crossbow" ||
                             p.g.Enemy == "E Racer" || p.g.Enemy == "E Hunterling"))
                        .OrderByDescending(p => p.g.Count).ThenBy(p => p.i).First();
                    Group donor = groups[choice.i];
                    // Dropping one unit while multiplying the interval by (c − 1)/(c − 2) keeps
                    // the group's span. Example: 36 racers at .55 span 35 × .55 = 19.25, and after
                    // donation 35 at .55 × 35/34 ≈ .566 span 34 × .566 ≈ 19.25. The Count > 2
                    // filter keeps the divisor positive.
                    groups[choice.i] = new Group(donor.Enemy, donor.Count - 1, donor.Route,
                        donor.Delay, donor.Interval * (donor.Count - 1) / (donor.Count - 2),
                        false, false);
                }
                // Authored non-elite tentacles are removed and counted again inside newTentacles.
                // Authored elite ones stay and count toward the target.
                int existingElite = groups.Where(g => g.Enemy == "E Thing" && g.Elite)
                    .Sum(g => g.Count);
                // Removing non-elite E Thing groups undoes the units they held, and newTentacles
                // adds the same number back together with the donated ones.
                groups.RemoveAll(g => g.Enemy == "E Thing" && !g.Elite);
                // Example for night ten: the target is 1 with no authored E Thing, so one racer
                // leaves the 36 on west-ridge and T(1, WH, 16, 3) is added. Night thirty keeps two
                // elite units and adds 2 on each high road.
                int newTentacles = totals[index] - existingElite;
                // New tentacles are split between the two high roads, with the odd one going west.
                // For example, 3 gives 2 on west-high and 1 on east-high. They are not elite.
                if (newTentacles > 0) groups.Add(T((newTentacles + 1) / 2, WH, 16f, 3f));
                if (newTentacles > 1) groups.Add(T(newTentacles / 2, EH, 18f, 3f));
                Night substituted = new Night(night.Warning, night.Reward, groups.ToArray());
                // Donated units equal missing, and the added units equal missing plus the removed
                // non-elite ones, so Count should be unchanged. The window check fails if a new E
                // Thing group's last spawn, such as 18 + 3 = 21 s for two on east-high, falls
                // after the authored night's last spawn, allowing .01 s for float error.
                if (substituted.Count != night.Count || substituted.LastSpawn > night.LastSpawn + .01f) throw
                    new InvalidOperationException(
                        "Tentacle substitution changed the wave budget or encounter window.");
                return substituted;
            }).ToArray();
        }

        /// <summary>
        /// Resizes each group to the night's difficulty percent while keeping the scaled total as
        /// close as possible to the exact value. Each group's spawn span is stretched or shrunk so
        /// the group keeps its authored duration, times DensityFactor.
        /// </summary>
        internal static Night ScaleNight(Night night, int number)
        {
            int percent = EnemyDifficulty.Percent(number);
            // Total rounded half up: 15 units at 150 percent gives (2250 + 50) / 100 = 23.
            int newCount = (night.Count * percent + 50) / 100;
            // Per-group counts, each rounded down, so their sum can fall short of newCount.
            int[] counts = night.Groups.Select(g => g.Count * percent / 100).ToArray();
            int remainder = newCount - counts.Sum();
            // The shortfall goes to the groups with the largest dropped fractions, ties to the
            // earlier group. Example: groups of 10 and 5 at 150 percent floor to 15 and 7 with
            // remainders 0 and 50, so the second becomes 8 and the total is 23.
            foreach (int i in Enumerable.Range(0, counts.Length)
                .OrderByDescending(i => night.Groups[i].Count * percent % 100).ThenBy(i => i)
                .Take(remainder)) counts[i]++;
            // The new interval spreads the authored span over the new count, times DensityFactor.
            // Example: 70 units at .65 scaled to 105 gives .65 × 69 / 104 ≈ .431 before the
            // factor. A group authored with one unit has zero span and gets interval 0 whatever
            // its new count. BuildWave rejects any group scaled down to zero units.
            Group[] groups = night.Groups.Select((group, i) => new Group(group.Enemy, counts[i],
                group.Route, group.Delay, counts[i] > 1
                    ? group.Interval * (group.Count - 1) / (counts[i] - 1) * DensityFactor(number) : 0f,
                group.Elite, group.KeepAssault)).ToArray();
            return new Night(night.Warning, night.Reward, groups);
        }

        /// <summary>
        /// Spawn spacing is 1 before night twenty, .75 for nights twenty to twenty-six and .65 from
        /// twenty-seven, so later nights arrive in denser bursts.
        /// </summary>
        internal static float DensityFactor(int number)
            => number < 27 ? (number < 20 ? 1f : .75f) : .65f;

        /// <summary>
        /// Reaches Nights through Select's indexed overload, so index is the zero-based night
        /// position. It changes only nights 27 to 30, and runs on the output of AddTentacleRamp.
        /// </summary>
        private static Night ShapeClosingAssault(Night night, int index)
        {
            int number = index + 1;
            if (number < 27) return night;
            // The delay rules are tried in order and the first match wins. After keep-assault,
            // catapults and rams start at 0, E Thing at 16, elite ogres at 0 and others at 8. On
            // air routes furies start at 48, or 64 on night thirty, and other units at 8. Only
            // after these does the late-group rule apply, so a late elite ground group joins the
            // second push instead of starting at 20.
            var groups = night.Groups.Select(group =>
            {
                // Keep-assault groups keep their authored delay. Siege engines start at once. Late
                // groups (delay at least 50) form a second push at 40, 48 or 44 seconds. Ranged
                // units start at 12 seconds.
                float delay = group.KeepAssault ? group.Delay
                    : group.Enemy == "E Catapult" || group.Enemy == "E Ram" ? 0f
                    : group.Enemy == "E Thing" ? 16f
                    : group.Enemy == "E Ogre" ? (group.Elite ? 0 : 8)
                    : group.Route == AN || group.Route == AS
                        ? (group.Enemy == "E Fury" ? (number == 30 ? 64 : 48) : 8)
                    : group.Delay >= 50f ? (number == 27 ? 40 : number == 28 ? 48 : 44)
                    : (group.Elite || group.Enemy == "E Dark Warrior") ? 20f
                    : group.Enemy == "E Archer" || group.Enemy == "E Crossbow" ? 12f : 4;
                // Only the delay changes; count, interval, elite and keep-assault flags are
                // copied.
                return new Group(group.Enemy, group.Count, group.Route, delay,
                    group.Interval, group.Elite, group.KeepAssault);
            }).ToList();
            // Night 29 splits its northern flyer column across both skies.
            if (number == 29)
            {
                // Night 29's single northern flyer group is retimed to 8 s above and then halved,
                // with the odd unit staying north.
                int i = groups.FindIndex(g => g.Enemy == "E Flyer" && g.Route == AN);
                Group g = groups[i];
                // Example: F(38) becomes F(19) on air-north and F(19) on air-south, both at 8 s
                // with the same interval.
                groups[i] = F((g.Count + 1) / 2, AN, 8, g.Interval);
                groups.Add(F(g.Count / 2, AS, 8, g.Interval));
            }
            // Number of units taken for each route column, and the start time shared by all six
            // escort columns.
            int escorts = number == 27 ? 10 : number == 28 ? 12 : number == 29 ? 14 : 8;
            // Escort start: 4 s on nights 27 and 29, 24 s on night 28, and 64 s on night thirty.
            float engineDelay = number == 27 || number == 29 ? 4f : number == 28 ? 24f : 64f;
            // Only groups present before the escorts are added may donate, so an escort group just
            // appended is never drained by a later column.
            int armyCount = groups.Count;
            // Units for a column come from any eligible group on the same side, not only from that
            // route, while the new escort groups are placed on the column's own route.
            foreach (string column in new[] { WL, WH, WR, EL, EH, ER })
            {
                string side = column.StartsWith("west-", StringComparison.Ordinal) ? "west-" : "east-";
                for (int n = 0; n < escorts; n++)
                {
                    // Same donor rule as in AddTentacleRamp, except racers and hunterlings are
                    // excluded. First throws if no eligible group remains on that side.
                    var choice = groups.Take(armyCount).Select((g, i) => new { g, i })
                        .Where(p => !p.g.Elite && !p.g.KeepAssault && p.g.Count > 2 &&
                            p.g.Route.StartsWith(side, StringComparison.Ordinal) &&
                            (p.g.Enemy == "E Melee" || p.g.Enemy == "E Archer" ||
                             p.g.Enemy == "E BarrelKnight" || p.g.Enemy == "E Crossbow"))
                        .OrderByDescending(p => p.g.Count).ThenBy(p => p.i).First();
                    var g = groups[choice.i];
                    // Interval scaled by (c − 1)/(c − 2), keeping the donor's span as in
                    // AddTentacleRamp.
                    groups[choice.i] = new Group(g.Enemy, g.Count - 1, g.Route, g.Delay,
                        g.Interval * (g.Count - 1) / (g.Count - 2), false, false);
                }
                // escorts − 2 melee plus the 2 E Ghost below add back exactly the escorts units
                // taken for this column.
                groups.Add(M(escorts - 2, column, engineDelay, .45f));
                groups.Add(new Group("E Ghost", 2, column, engineDelay, .6f, false));
            }
            Night shaped = new Night(night.Warning, night.Reward, groups.ToArray());
            // Every column adds back what it took, so the night keeps its authored total.
            if (shaped.Count != night.Count) throw new InvalidOperationException(
                "Closing formation changed the authored whole-wave budget.");
            return shaped;
        }

        /// <summary>
        /// Keep-assault spawns mapped to how many of their units have been bound so far. BuildWave
        /// adds entries at 0, the Spawn.Update postfix increments them, and the objective methods
        /// read them. BuildWaveCampaign empties the map.
        /// </summary>
        private static readonly Dictionary<Spawn, int> keepAssaultSpawns = new Dictionary<Spawn, int>();

        /// <summary>
        /// Rebuilds all thirty waves, each from its scaled night. It must run before keepbreakers
        /// spawn, since it resets the registrations the patch relies on.
        /// </summary>
        internal static List<Wave> BuildWaveCampaign(
            IReadOnlyDictionary<string, GameObject> prefabs,
            IReadOnlyDictionary<string, Transform> routes)
        {
            // Clearing first stops spawns from an earlier build from counting toward the new
            // campaign, and EnemyDifficulty.ClearSpawns resets its per-spawn registrations the
            // same way.
            keepAssaultSpawns.Clear();
            EnemyDifficulty.ClearSpawns();
            if (Nights.Length != NightCount)
                throw new InvalidOperationException("Ixlaza requires exactly thirty authored nights.");

            var all = new List<Wave>(NightCount);
            foreach (Night n in Nights) all.Add(BuildWave(n, prefabs, routes));
            return all;
        }

        internal static Wave BuildWave(
            Night night,
            IReadOnlyDictionary<string, GameObject> prefabs,
            IReadOnlyDictionary<string, Transform> routes)
        {
            // The wave's own multiplier stays 1. Night scaling reaches the wave through
            // ScaleNight's counts and the EnemyDifficulty registration below.
            Wave wave = new Wave
            {
                warningText = night.Warning,
                difficultyMulti = 1f
            };

            // distributed tracks gold already handed out. The denominator is the night's scaled
            // unit total, which is at least 1 once a group has passed the check below.
            int distributed = 0;
            int denominator = night.Count;
            for (int i = 0; i < night.Groups.Length; i++)
            {
                Group group = night.Groups[i];
                // Rejects empty groups, negative timing, unknown keys and destroyed Unity objects;
                // Unity's bool conversion catches the destroyed objects.
                if (group.Count < 1 || group.Interval < 0f || group.Delay < 0f ||
                    !prefabs.TryGetValue(group.Enemy, out GameObject prefab) || !prefab ||
                    !routes.TryGetValue(group.Route, out Transform route) || !route)
                {
                    throw new InvalidOperationException(
                        $"Invalid campaign group: {group.Enemy} / {group.Route}");
                }

                // Integer group shares always add to the night's gold reward.
                int gold = i == night.Groups.Length - 1
                    ? night.Reward - distributed
                    : night.Reward * group.Count / denominator;
                // Example: reward 10 over groups of 10 and 4 gives 10 × 10 / 14 = 7 to the first
                // and 10 − 7 = 3 to the last. Earlier shares are rounded down, so the last group
                // absorbs the rounding. Night thirty's reward of 0 gives every group 0.
                distributed += gold;
                Spawn spawn = new Spawn(prefab, route, group.Count, group.Interval,
                    gold, group.Delay, group.Elite);
                // A night outside Nights, such as a candidate finale passed directly, gets −1 + 1
                // = 0 here and is not registered with EnemyDifficulty.
                int number = Array.IndexOf(Nights, night) + 1;
                if (number > 0) EnemyDifficulty.Register(spawn, number);
                if (group.KeepAssault)
                {
                    // A prefab asset belongs to no loaded scene, so this rejects scene instances.
                    // The postfix compares the clone's target priorities with this prefab's, and
                    // both need PathfindMovementEnemy.
                    if (prefab.scene.isLoaded || !prefab.GetComponent<PathfindMovementEnemy>())
                        throw new InvalidOperationException(
                            "Keepbreaker requires an immutable native prefab asset with native movement: " + prefab.name);
                    // Starts at 0 bound units; the postfix counts up toward this spawn's
                    // SpawnedUnits.
                    keepAssaultSpawns.Add(spawn, 0);
                }
                wave.spawns.Add(spawn);
            }
            return wave;
        }

        /// <summary>
        /// True only for a live enemy that the Spawn.Update postfix has tagged with the marker
        /// component.
        /// </summary>
        internal static bool IsKeepAssault(TaggedObject enemy)
            => enemy && enemy.GetComponent<KeepAssaultUnit>();

        /// <summary>
        /// Debug text comparing the keepbreakers a wave authors with the number actually bound so
        /// far.
        /// </summary>
        internal static string DescribeObjectives(Wave wave)
            => "keepbreakersExpected=" +
               wave.spawns.Where(keepAssaultSpawns.ContainsKey).Sum(s => s.count) +
               " keepbreakersApplied=" +
               wave.spawns.Where(keepAssaultSpawns.ContainsKey).Sum(s => keepAssaultSpawns[s]);

        /// <summary>
        /// Passes when each keep-assault spawn has bound exactly as many units as it has spawned.
        /// Spawns not in the map always pass, and so does a wave without any.
        /// </summary>
        internal static bool ObjectivesValid(Wave wave)
            => wave.spawns.All(s => !keepAssaultSpawns.TryGetValue(s, out int n) || n == s.SpawnedUnits);

        /// <summary>
        /// Empty marker that IsKeepAssault looks for on a bound keepbreaker.
        /// </summary>
        internal sealed class KeepAssaultUnit : MonoBehaviour { }

        /// <summary>
        /// Harmony passes this from Prefix to Postfix through __state. It holds the spawned count
        /// and the live enemy IDs taken before Update ran.
        /// </summary>
        private sealed class SpawnObservation
        {
            internal int Before;
            internal HashSet<int> Existing;
        }

        // Binds the keepbreaker objective to the exact native instance spawned during
        // Spawn.Update. Source priority lists are copied, never changed or shared mutably.
        [HarmonyPatch(typeof(Spawn), "Update")]
        private static class KeepAssaultSpawn
        {
            /// <summary>
            /// Leaves __state null when there is nothing to watch, which makes the postfix return
            /// at once.
            /// </summary>
            private static void Prefix(Spawn __instance, out SpawnObservation __state)
            {
                __state = null;
                // A snapshot is taken only for keep-assault spawns on the active map that are not
                // finished and whose waitBeforeNextSpawn is no more than this frame's
                // Time.deltaTime.
                if (!Plugin.ActiveMap || !keepAssaultSpawns.ContainsKey(__instance) ||
                    __instance.Finished || __instance.waitBeforeNextSpawn > Time.deltaTime) return;
                // Instance IDs of every live enemy before Update; Unity's null check skips
                // destroyed entries. The postfix uses this to tell which enemy is new.
                __state = new SpawnObservation
                {
                    Before = __instance.SpawnedUnits,
                    Existing = new HashSet<int>(TagManager.instance.EnemyUnits
                        .Where(e => e).Select(e => e.GetInstanceID()))
                };
            }

            /// <summary>
            /// After Update, finds the one enemy this spawn just created, puts a first target
            /// priority on it, tags it and counts it for the objective checks.
            /// </summary>
            private static void Postfix(Spawn __instance, SpawnObservation __state)
            {
                if (__state == null || __instance.SpawnedUnits == __state.Before) return;
                // New enemies are those absent from the snapshot that carry native path movement.
                TaggedObject[] created = TagManager.instance.EnemyUnits.Where(e => e &&
                    !__state.Existing.Contains(e.GetInstanceID()) &&
                    e.GetComponent<PathfindMovementEnemy>()).ToArray();
                // Binding needs exactly one unit spawned and exactly one new enemy, whose name
                // starts with the prefab name plus "(Clone)", which Unity's Instantiate appends.
                // Any other outcome throws instead of guessing which enemy to retarget.
                if (__instance.SpawnedUnits != __state.Before + 1 || created.Length != 1 ||
                    !created[0].name.StartsWith(__instance.enemyPrefab.name + "(Clone)", StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Cannot bind authored keepbreaker objective to exactly one newly spawned native enemy.");
                PathfindMovementEnemy pathEnemy = created[0].GetComponent<PathfindMovementEnemy>();
                PathfindMovementEnemy source = __instance.enemyPrefab.GetComponent<PathfindMovementEnemy>();
                // Signature of the prefab's priorities before any change, compared again after the
                // clone's list is replaced.
                string sourceBefore = PrioritySignature(source.targetPriorities);
                var objectives = new List<TargetPriority>();
                // The new first priority targets objects tagged STATIC_UNIT, Enemy and building at
                // any distance up to 1,000,000. The enemy's own priorities follow it.
                objectives.Add(new TargetPriority {
                    mustHaveTags = new List<TagManager.ETag> {
                        TagManager.ETag.STATIC_UNIT, TagManager.ETag.Enemy, TagManager.ETag.building },
                    mayNotHaveTags = new List<TagManager.ETag>(), range = 1000000f, minRange = 0f });
                // Each existing priority is copied into fresh tag lists, so the clone shares no
                // list with the prefab or with other clones.
                foreach (TargetPriority priority in pathEnemy.targetPriorities)
                    objectives.Add(new TargetPriority {
                        mustHaveTags = new List<TagManager.ETag>(priority.mustHaveTags),
                        mayNotHaveTags = new List<TagManager.ETag>(priority.mayNotHaveTags),
                        range = priority.range, minRange = priority.minRange
                    });
                pathEnemy.targetPriorities = objectives;
                // Lets IsKeepAssault recognise this instance later.
                created[0].gameObject.AddComponent<KeepAssaultUnit>();
                // Throws if the clone still uses the prefab's list object, or if the prefab's
                // priorities now read differently from before.
                if (pathEnemy.targetPriorities == source.targetPriorities ||
                    sourceBefore != PrioritySignature(source.targetPriorities))
                    throw new InvalidOperationException(
                        "Keepbreaker objective changed its immutable source prefab.");
                // One more bound unit for this spawn; ObjectivesValid compares this number with
                // SpawnedUnits.
                keepAssaultSpawns[__instance]++;
                if (Plugin.Lab) Plugin.Instance.Log(
                    "Keepbreaker native instance bound: " + created[0].name +
                    " wave=" + EnemySpawner.instance.Wavenumber +
                    " hp=" + created[0].Hp.HpValue +
                    " sourceUnchanged=True nativeMovementAndAttacks=True");
            }
        }

        /// <summary>
        /// Text form of a priority list: tags, excluded tags, range and minimum range per entry.
        /// Two lists with the same content produce the same string.
        /// </summary>
        private static string PrioritySignature(IEnumerable<TargetPriority> priorities)
            => string.Join(";", priorities.Select(p => string.Join(",", p.mustHaveTags) + "/" +
               string.Join(",", p.mayNotHaveTags) + "/" + p.range + "/" + p.minRange));
    }
}
