/*
 * Maps an item's prefab name to a shared placement profile for drawing its stack as a heap. Static
 * fields build every profile once, through small factory methods that build on each other. Packed
 * fills the four copy counts and the core shape, and helpers such as Vertical, Mounded, Controlled
 * and ProduceProfile start from it and overwrite a few fields. For checks an exact-name table
 * first, then name-pattern families, then Default. The offset helpers read optional per-copy
 * dictionaries held on each profile and return zero where nothing is stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals
{
	/// <summary>
	/// Each instance is a plain bag of mutable fields. For hands the same static instances to every
	/// caller, so writing to a returned profile changes it for all later lookups of that name or
	/// family.
	/// </summary>
	internal sealed class PileItemTuning
	{
		/// <summary>
		/// Created with no initializer, so its four copy counts stay null and Calibrated stays
		/// false. For falls back to it for null names and for names that match no rule.
		/// </summary>
		private static readonly PileItemTuning Default = new PileItemTuning();
		/// <summary>
		/// Family profiles that For returns when no exact name matches. Meat and Hide come from the
		/// same factories that some table entries call, but they are separate instances.
		/// </summary>
		private static readonly PileItemTuning Meat = MeatProfile(10, 5);
		private static readonly PileItemTuning Hide = HideProfile(false);
		private static readonly PileItemTuning Ore = Packed(10, 5, 1f, 0.73f, 18f);
		private static readonly PileItemTuning Scrap = Packed(14, 8, 1f, 0.52f, 18f);
		private static readonly PileItemTuning Ballista = BallistaProfile();
		private static readonly PileItemTuning Wood = WoodProfile();
		/// <summary>
		/// Static initializers run in textual order, so these two must stay above Overrides. The
		/// table stores them by reference, and they would still be null there if they were declared
		/// below it.
		/// </summary>
		private static readonly PileItemTuning RawLoxMeat = ReshuffledMeat(1222318451U);
		private static readonly PileItemTuning CookedLoxMeat = ReshuffledMeat(1780384693U);

		/// <summary>
		/// Exact-name profiles, matched case-insensitively, so "tinore" finds the TinOre entry.
		/// Each factory call makes its own instance, so keys such as Mushroom and MushroomYellow
		/// hold equal but separate profiles, while LoxMeat and CookedLoxMeat share the static
		/// fields above. A name found here wins over every family rule in For, which is how
		/// WolfPelt gets the dense hide profile instead of Hide.
		/// </summary>
		private static readonly Dictionary<string, PileItemTuning> Overrides = new Dictionary<string, PileItemTuning>(StringComparer.OrdinalIgnoreCase)
		{
			["Lingonberry"] = new PileItemTuning { UpperCopies = 10, OuterCopies = 8, MiddleCopies = 1, EdgeCopies = 8, RotationJitterScale = new Vector3(0.6f, 1f, 0.2f) },
			["Raspberry"] = new PileItemTuning { UpperCopies = 12, OuterCopies = 8, MiddleCopies = 3, EdgeCopies = 8, RadialSpread = 1.12f, SurfaceHeight = 0.32f, UsePackedRotation = true, PackedTilt = 75f, RotationJitterScale = new Vector3(0.5f, 1f, 0.2f) },
			["Strawberry"] = new PileItemTuning { UpperCopies = 12, OuterCopies = 8, MiddleCopies = 3, EdgeCopies = 8, RadialSpread = 1.12f, SurfaceHeight = 0.32f, RotationJitterScale = new Vector3(0.5f, 1f, 1f), RotationOffset = new Vector3(0f, 0f, -30f) },
			["Vineberry"] = new PileItemTuning { UpperCopies = 12, OuterCopies = 8, MiddleCopies = 3, EdgeCopies = 4, SeparateUnderlay = true, FillUpperGaps = true, Calibrated = true, PreferredScale = 1f, MaximumFootprint = 0.64f, PackedTilt = 10f, SurfaceHeight = 0.26f, RotationJitterScale = new Vector3(0.5f, 1f, 0.12f) },
			["Blueberries"] = new PileItemTuning { UpperCopies = 10, OuterCopies = 8, MiddleCopies = 1, EdgeCopies = 8, RotationJitterScale = new Vector3(0.6f, 1f, 0.2f) },
			["Cloudberry"] = RoundedProduce(),
			["Onion"] = OnionProfile(),
			["Poteitr"] = PoteitrProfile(),
			["Carrot"] = CarrotProfile(),
			["Mushroom"] = UprightMushroom(),
			["MushroomYellow"] = UprightMushroom(),
			["MushroomBlue"] = UprightMushroom(),
			["MushroomMagecap"] = UprightMushroom(),
			["MushroomJotunPuffs"] = new PileItemTuning(),
			["MushroomBzerker"] = UprightMushroom(),
			["MushroomSmokePuff"] = UprightMushroom(),
			["Dandelion"] = new PileItemTuning { UpperCopies = 24, OuterCopies = 16, MiddleCopies = 6, EdgeCopies = 16, RotationJitterScale = new Vector3(0.7f, 1f, 0.45f) },
			["Thistle"] = new PileItemTuning { UpperCopies = 32, OuterCopies = 22, MiddleCopies = 8, EdgeCopies = 22, RotationJitterScale = new Vector3(0.8f, 1f, 0.35f) },
			["Root"] = Packed(10, 5, 1f, 0.66f, 18f),
			["KaleSeeds"] = KaleSeedsProfile(),
			["BirchSeeds"] = new PileItemTuning { Calibrated = true, UpperCopies = 24, EdgeCopies = 12, SurfaceHeight = 0.105f, PackedTilt = 12f, MaximumFootprint = 0.49f, CoverageLayers = 1.7f, OverlapPenalty = 0.18f },
			["Honey"] = new PileItemTuning { Calibrated = true, UpperCopies = 22, EdgeCopies = 12, PreferredScale = 0.7f, MaximumFootprint = 0.52f, PackedTilt = 14f, SurfaceHeight = 0.23f },
			["YggdrasilWood"] = YggdrasilWoodProfile(),
			["WrithanRoots"] = Vertical(18, 10, 1f, 18f, true),
			["Needle"] = Vertical(36, 20, 1f, 15f, false),
			["CharredBone"] = RaisedBone(9f),
			["WitheredBone"] = RaisedBone(7f),
			["RottenMeat"] = Vertical(12, 6, 1f, 10f, true),
			["Fiddleheadfern"] = Packed(12, 6, 1f, 0.65f, 12f),
			["Charredskull"] = Packed(10, 5, 1f, 0.5f, 18f),
			["FrostCore"] = RimResource(18, 12, 0.64f, 16f, 10),
			["LeatherScraps"] = LeatherProfile(),
			["Coins"] = CoinsProfile(),
			["Oat"] = OatProfile(),
			["OatmealLingonberryJam"] = OatProfile(),
			["JuteBlue"] = Jute(),
			["JuteRed"] = Jute(),
			["Turnip"] = RaisedProduce(),
			["Barley"] = BarleyProfile(),
			["BoarJerky"] = LoweredMound(14, 7, 0.6f, 8f, 0.9f),
			["WolfJerky"] = LoweredMound(12, 6, 0.6f, 8f, 0.75f),
			["BjornMeat"] = LoweredMeat(),
			["CookedBjornMeat"] = LoweredMeat(),
			["ChickenMeat"] = ChickenProfile(),
			["CookedChickenMeat"] = ChickenProfile(),
			["DeerHide"] = DeerHideProfile(),
			["WolfPelt"] = HideProfile(true),
			["TinOre"] = Packed(10, 5, 1f, 0.66f, 18f),
			["RawMeat"] = BoarMeat(2100535643U),
			["CookedMeat"] = BoarMeat(2911984711U),
			["DeerMeat"] = DeerMeatProfile(),
			["CookedDeerMeat"] = DeerMeatProfile(),
			["LoxMeat"] = RawLoxMeat,
			["CookedLoxMeat"] = CookedLoxMeat,
			["AsksvinMeat"] = AsksvinMeatProfile(),
			["CookedAsksvinMeat"] = AsksvinMeatProfile(),
			["CookedBoneMawSerpentMeat"] = CookedBonemawProfile(),
			["BugMeat"] = SeekerMeatProfile(1013917625U),
			["CookedBugMeat"] = SeekerMeatProfile(2510765633U),
			["NeckTail"] = Vertical(16, 8, 1f, 12f, true),
			["NeckTailGrilled"] = Vertical(16, 8, 1f, 12f, true),
			["VoltureMeat"] = Vertical(14, 8, 1f, 12f, true),
			["CookedVoltureMeat"] = Vertical(14, 8, 1f, 12f, true),
			["WolfMeat"] = Vertical(14, 8, 1f, 12f, true),
			["CookedWolfMeat"] = Vertical(14, 8, 1f, 12f, true),
			["FishRaw"] = Vertical(16, 8, 1f, 12f, true),
			["FishAnglerRaw"] = Vertical(16, 8, 1f, 12f, true),
			["FishCooked"] = Vertical(16, 8, 1f, 12f, true),
			["AmberPearl"] = Controlled(18, 10, 0.5f, 25f),
			["Amber"] = AmberProfile(),
			["GreydwarfEye"] = Controlled(20, 10, 0.48f, 30f),
			["Coal"] = Controlled(18, 10, 0.52f, 20f),
			["Stone"] = Controlled(18, 10, 0.52f, 20f),
			["StoneRock"] = Controlled(18, 10, 0.52f, 20f),
			["Guck"] = Controlled(12, 6, 0.6f, 18f),
			["Bloodbag"] = Controlled(12, 6, 0.6f, 18f),
			["Ooze"] = Controlled(12, 6, 0.6f, 18f),
			["Chitin"] = Controlled(14, 8, 0.46f, 18f),
			["Crystal"] = DenseCrystal(),
			["FirCone"] = Controlled(18, 10, 0.42f, 18f),
			["FirConeFrost"] = Controlled(18, 10, 0.42f, 18f),
			["PineCone"] = Controlled(18, 10, 0.42f, 18f),
			["Feathers"] = FeatherProfile(),
			["CelestialFeather"] = FeatherProfile()
		};

		/// <summary>
		/// Declared after Overrides, which does no harm: the table calls FeatherProfile directly,
		/// and For reads these fields only once static setup has finished.
		/// </summary>
		private static readonly PileItemTuning Bait = BaitProfile();
		private static readonly PileItemTuning Feathers = FeatherProfile();

		/// <summary>
		/// Null means a profile never set the count, which is different from an explicit zero such
		/// as the Wood profile's EdgeCopies. Packed always fills all four, but entries like
		/// BirchSeeds and Honey set only UpperCopies and EdgeCopies, leaving the other two null.
		/// </summary>
		internal int? UpperCopies;
		internal int? OuterCopies;
		internal int? MiddleCopies;
		internal int? EdgeCopies;
		/// <summary>
		/// Default and every fresh instance carry the initial values below. Factories overwrite
		/// only the fields they name, so every Packed profile keeps SurfaceHeight 0.34 and
		/// UnderlayDropFraction 0.42 unless a later step changes them.
		/// </summary>
		internal float ScaleMultiplier = 1f;
		internal float VisualScaleMultiplier = 1f;
		internal float MaximumScale = 1f;
		internal float MaximumFootprint = 0.46f;
		internal float RadialSpread = 1f;
		internal float SurfaceHeight = 0.34f;
		internal int GapFillCopies;
		internal int ExtraUnderlayCopies;
		internal float UnderlayDropFraction = 0.42f;
		internal float UnderlayMaxDropFraction = 0.17f;
		internal bool AlternatingVertical;
		internal bool Calibrated;
		internal bool UseMeshCoverage;
		internal bool UsePackedRotation;
		internal bool SeparateUnderlay;
		internal bool FillUpperGaps;
		internal bool Upright;
		internal bool LayFlat;
		internal float RelativeScale;
		internal float SurfaceLift;
		internal float PreferredScale = 1f;
		internal float MaximumHeight = 1.15f;
		internal float PackedTilt = 10f;
		internal float HeightFactor = 1f;
		internal float HeightVariation = 0.012f;
		internal float CoverageLayers = 1f;
		internal float OverlapPenalty = 0.32f;
		internal float TiltBias = 1f;
		internal float MaximumProjectionOverlap = 1f;
		internal float MoundHeight;
		internal float BottomHeight = 0.04f;
		internal bool ZTiltOnly;
		/// <summary>
		/// Raw and cooked variants of several meats (LoxMeat, RawMeat, BugMeat) are built
		/// identically apart from this value.
		/// </summary>
		internal uint VariantSalt;
		internal bool PreservePreferredScale;
		internal float ScaleVariation;
		internal float PositionVariation;
		internal bool AnchorToBottom;
		internal int RimFirstCopies;
		internal float RimScaleMultiplier = 1f;
		internal Vector3 RotationOffset = Vector3.zero;
		internal Vector3 RotationJitterScale = Vector3.one;
		/// <summary>
		/// Field initializers run per instance, so every profile owns separate dictionaries that
		/// start empty. Nothing in this class adds entries to them.
		/// </summary>
		internal Dictionary<int, Vector3> UpperPositionOffsets = new Dictionary<int, Vector3>();
		internal Dictionary<int, Vector3> EdgePositionOffsets = new Dictionary<int, Vector3>();
		internal Dictionary<int, Vector3> PerCopyRotationOffsets = new Dictionary<int, Vector3>();

		/// <summary>
		/// Packed(16, 10, ...) derives OuterCopies 10 and MiddleCopies 3. HeightVariation is then
		/// raised above the 0.012 default.
		/// </summary>
		private static PileItemTuning UprightMushroom()
		{
			PileItemTuning tuning = Packed(16, 10, 1f, 0.5f, 30f);
			tuning.HeightVariation = 0.025f;
			return tuning;
		}

		/// <summary>
		/// Sets the counts directly rather than through Packed, so Calibrated stays false and
		/// MiddleCopies is an explicit zero.
		/// </summary>
		private static PileItemTuning RoundedProduce()
		{
			return new PileItemTuning
			{
				UpperCopies = 6,
				OuterCopies = 5,
				MiddleCopies = 0,
				EdgeCopies = 5,
				RotationJitterScale = new Vector3(0.6f, 1f, 0.2f)
			};
		}

		/// <summary>
		/// Resolves a name in a fixed priority: exact table entry, TurretBolt or Arrow prefix,
		/// wood, FishingBait prefix, Hide or Pelt suffix, Ore suffix or FlametalOre prefix, Scrap
		/// suffix, any Feather substring, plain meat, then Default. The first match wins, so a name
		/// ending in "Scrap" that also contains "Feather" gets Scrap. All text tests ignore case.
		/// </summary>
		internal static PileItemTuning For(string prefabName)
		{
			PileItemTuning tuning;
			// The null test sits here because Dictionary.TryGetValue throws on a null key.
			if (prefabName != null && Overrides.TryGetValue(prefabName, out tuning))
				return tuning;
			if (prefabName == null)
				return Default;
			if (prefabName.StartsWith("TurretBolt", StringComparison.OrdinalIgnoreCase) ||
				prefabName.StartsWith("Arrow", StringComparison.OrdinalIgnoreCase))
				return Ballista;
			// PileLayout.IsWoodResource decides this case. It runs before the bait, hide and ore
			// tests, so any name it accepts takes Wood even if that name also ends in Ore.
			if (PileLayout.IsWoodResource(prefabName))
				return Wood;
			if (prefabName.StartsWith("FishingBait", StringComparison.OrdinalIgnoreCase))
				return Bait;
			if (prefabName.EndsWith("Hide", StringComparison.OrdinalIgnoreCase) ||
				prefabName.EndsWith("Pelt", StringComparison.OrdinalIgnoreCase))
				return Hide;
			// The FlametalOre prefix catches names that carry more text after "Ore", which the
			// EndsWith test would not match.
			if (prefabName.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) ||
				prefabName.StartsWith("FlametalOre", StringComparison.OrdinalIgnoreCase))
				return Ore;
			if (prefabName.EndsWith("Scrap", StringComparison.OrdinalIgnoreCase))
				return Scrap;
			// Feathers and CelestialFeather already have table entries. This substring test serves
			// any other name containing Feather, and all such names share one instance.
			if (prefabName.IndexOf("Feather", StringComparison.OrdinalIgnoreCase) >= 0)
				return Feathers;
			// Plain meat is tested last, so a name that ends in Hide, Pelt, Ore or Scrap never
			// reaches it.
			if (PileLayout.IsPlainMeat(prefabName))
				return Meat;
			return Default;
		}

		/// <summary>
		/// Base builder for almost every profile. OuterCopies is two thirds of upper by integer
		/// division, floored at 1, and MiddleCopies is a fifth. Upper 10 gives 20 / 3 = 6 and 10 /
		/// 5 = 2, while upper 1 gives 0 lifted to 1, with middle 0. Only this method derives those
		/// two counts, so a caller that later changes UpperCopies keeps the old Outer and Middle
		/// values unless it sets them too.
		/// </summary>
		private static PileItemTuning Packed(int upper, int edge, float scale, float footprint, float tilt)
		{
			return new PileItemTuning
			{
				Calibrated = true,
				UpperCopies = upper,
				EdgeCopies = edge,
				OuterCopies = Mathf.Max(1, (upper * 2) / 3),
				MiddleCopies = upper / 5,
				PreferredScale = scale,
				MaximumFootprint = footprint,
				PackedTilt = tilt
			};
		}

		/// <summary>
		/// Packed with a fixed footprint of 0.48 plus the upright flag. The alternate argument only
		/// sets AlternatingVertical.
		/// </summary>
		private static PileItemTuning Vertical(int upper, int edge, float scale, float tilt, bool alternate = false)
		{
			PileItemTuning tuning = Packed(upper, edge, scale, 0.48f, tilt);
			tuning.Upright = true;
			tuning.AlternatingVertical = alternate;
			return tuning;
		}

		/// <summary>
		/// RelativeScale is zero on a fresh instance. Jute sets it to 1.5, and OatProfile sets it
		/// to 0.5.
		/// </summary>
		private static PileItemTuning Jute()
		{
			PileItemTuning tuning = Packed(8, 4, 1f, 0.72f, 10f);
			tuning.RelativeScale = 1.5f;
			return tuning;
		}

		/// <summary>
		/// Shared by the Meat family, deer meat and bjorn meat. The 0.93 footprint is about twice
		/// the 0.46 default.
		/// </summary>
		private static PileItemTuning MeatProfile(int upper, int edge)
		{
			PileItemTuning tuning = Packed(upper, edge, 1f, 0.93f, 9f);
			tuning.LayFlat = true;
			return tuning;
		}

		private static PileItemTuning RaisedProduce()
		{
			// Builds on ProduceProfile, so it keeps that profile's scale variation, bottom
			// anchoring and 0.65 preferred scale, then raises the tilt from 30 to 75.
			PileItemTuning tuning = ProduceProfile();
			tuning.SurfaceLift = 0.105f;
			tuning.PackedTilt = 75f;
			return tuning;
		}

		/// <summary>
		/// Vertical(28, 16, ...) derives OuterCopies 18 and MiddleCopies 5.
		/// </summary>
		private static PileItemTuning CarrotProfile()
		{
			PileItemTuning tuning = Vertical(28, 16, 0.95f, 10f, true);
			tuning.SurfaceHeight = 0.32f;
			tuning.CoverageLayers = 1.25f;
			return tuning;
		}

		private static PileItemTuning BarleyProfile()
		{
			// Upper 36 derives OuterCopies 24 and MiddleCopies 7.
			PileItemTuning tuning = Packed(36, 24, 1f, 0.5f, 12f);
			tuning.SurfaceLift = 0.045f;
			tuning.HeightFactor = 1.5f;
			tuning.CoverageLayers = 2f;
			return tuning;
		}

		private static PileItemTuning RaisedBone(float tilt)
		{
			PileItemTuning tuning = Vertical(28, 16, 1f, tilt, false);
			tuning.HeightFactor = 1.15f;
			return tuning;
		}

		/// <summary>
		/// With dense set, this gives the WolfPelt shape: 32 upper and 20 edge copies at scale 1,
		/// derived Outer 21 and Middle 6, and raised height, footprint and coverage. Without it,
		/// this gives the Hide family profile: 12 upper and 6 edge copies at 0.95, with Outer 8 and
		/// Middle 2.
		/// </summary>
		private static PileItemTuning HideProfile(bool dense)
		{
			PileItemTuning tuning = Vertical(dense ? 32 : 12, dense ? 20 : 6, dense ? 1f : 0.95f, 30f, false);
			tuning.TiltBias = 2f;
			tuning.HeightFactor = 1.15f;
			if (dense)
			{
				tuning.MaximumHeight = 1.3f;
				tuning.MaximumFootprint = 0.54f;
				tuning.CoverageLayers = 2.5f;
				tuning.OverlapPenalty = 0.16f;
			}
			return tuning;
		}

		/// <summary>
		/// Adds a MoundHeight of 0.055 to the Packed base. LoweredMound then also sets
		/// HeightFactor.
		/// </summary>
		private static PileItemTuning Mounded(int upper, int edge, float footprint, float tilt)
		{
			PileItemTuning tuning = Packed(upper, edge, 1f, footprint, tilt);
			tuning.MoundHeight = 0.055f;
			return tuning;
		}

		private static PileItemTuning LoweredMound(int upper, int edge, float footprint, float tilt, float factor)
		{
			PileItemTuning tuning = Mounded(upper, edge, footprint, tilt);
			tuning.HeightFactor = factor;
			return tuning;
		}

		/// <summary>
		/// The chain runs Packed, then Mounded's 0.055 mound, then HeightFactor 0.9, and this
		/// method finally lowers the mound to 0.035. FeatherProfile starts from this result, so
		/// changes here also reach feathers.
		/// </summary>
		private static PileItemTuning BaitProfile()
		{
			PileItemTuning tuning = LoweredMound(24, 14, 0.4f, 12f, 0.9f);
			tuning.AnchorToBottom = true;
			tuning.MoundHeight = 0.035f;
			tuning.HeightVariation = 0.006f;
			return tuning;
		}

		private static PileItemTuning KaleSeedsProfile()
		{
			return LoweredMound(38, 22, 0.46f, 8f, 0.66f);
		}

		/// <summary>
		/// All four counts are reset because the base hide profile derived Outer 8 and Middle 2
		/// from its upper count of 12.
		/// </summary>
		private static PileItemTuning DeerHideProfile()
		{
			PileItemTuning tuning = HideProfile(false);
			tuning.UpperCopies = 18;
			tuning.EdgeCopies = 10;
			tuning.OuterCopies = 12;
			tuning.MiddleCopies = 3;
			tuning.PreferredScale = 1.1f;
			tuning.MaximumHeight = 1.5f;
			tuning.MaximumFootprint = 0.62f;
			tuning.CoverageLayers = 1.25f;
			return tuning;
		}

		/// <summary>
		/// The two lox meat profiles call this with different salts and are otherwise identical.
		/// </summary>
		private static PileItemTuning ReshuffledMeat(uint salt)
		{
			PileItemTuning tuning = Vertical(14, 8, 1f, 32f, true);
			tuning.VariantSalt = salt;
			tuning.HeightVariation = 0.02f;
			return tuning;
		}

		private static PileItemTuning AsksvinMeatProfile()
		{
			PileItemTuning tuning = Packed(12, 6, 0.65f, 0.48f, 8f);
			tuning.MaximumProjectionOverlap = 0.30f;
			tuning.OverlapPenalty = 0.75f;
			tuning.SurfaceHeight = 0.25f;
			return tuning;
		}

		/// <summary>
		/// MeatProfile sets neither FillUpperGaps nor underlay copies, so these two fields are all
		/// that separate deer meat from the Meat family.
		/// </summary>
		private static PileItemTuning DeerMeatProfile()
		{
			PileItemTuning tuning = MeatProfile(10, 5);
			tuning.ExtraUnderlayCopies = 2;
			tuning.FillUpperGaps = true;
			return tuning;
		}

		private static PileItemTuning LoweredMeat()
		{
			PileItemTuning tuning = MeatProfile(7, 4);
			tuning.SurfaceHeight = 0.27f;
			return tuning;
		}

		/// <summary>
		/// Vertical derives OuterCopies 17 and MiddleCopies 5 from 26. RawMeat and CookedMeat
		/// differ only by the salt passed in.
		/// </summary>
		private static PileItemTuning BoarMeat(uint salt)
		{
			PileItemTuning tuning = Vertical(26, 16, 1f, 20f, true);
			tuning.VariantSalt = salt;
			tuning.ZTiltOnly = true;
			tuning.MaximumFootprint = 0.40f;
			tuning.VisualScaleMultiplier = 1.05f;
			tuning.MaximumProjectionOverlap = 0.80f;
			tuning.TiltBias = 3f;
			tuning.CoverageLayers = 2.4f;
			tuning.OverlapPenalty = 0.10f;
			tuning.RimFirstCopies = 10;
			tuning.HeightVariation = 0.012f;
			tuning.SurfaceHeight = 0.30f;
			return tuning;
		}

		/// <summary>
		/// Upper 8 derives OuterCopies 5 and MiddleCopies 1. The lay-flat base gets tight
		/// projection overlap, a high overlap penalty and small per-copy position and scale
		/// variation.
		/// </summary>
		private static PileItemTuning CookedBonemawProfile()
		{
			PileItemTuning tuning = Packed(8, 4, 0.85f, 0.56f, 18f);
			tuning.LayFlat = true;
			tuning.MaximumProjectionOverlap = 0.30f;
			tuning.OverlapPenalty = 0.85f;
			tuning.HeightVariation = 0.022f;
			tuning.PositionVariation = 0.035f;
			tuning.ScaleVariation = 0.08f;
			tuning.VariantSalt = 1266274915U;
			return tuning;
		}

		/// <summary>
		/// Upper 28 derives OuterCopies 18 and MiddleCopies 5, while edge stays at the given 24.
		/// BugMeat and CookedBugMeat differ only by salt.
		/// </summary>
		private static PileItemTuning SeekerMeatProfile(uint salt)
		{
			PileItemTuning tuning = Packed(28, 24, 0.90f, 0.56f, 18f);
			tuning.LayFlat = true;
			tuning.MaximumProjectionOverlap = 1f;
			tuning.OverlapPenalty = 0.08f;
			tuning.CoverageLayers = 2.5f;
			tuning.SurfaceHeight = 0.105f;
			tuning.HeightVariation = 0.010f;
			tuning.PositionVariation = 0.055f;
			tuning.ScaleVariation = 0.08f;
			tuning.RimFirstCopies = 12;
			tuning.RimScaleMultiplier = 0.6f;
			tuning.SeparateUnderlay = true;
			tuning.UnderlayDropFraction = 0.12f;
			tuning.UnderlayMaxDropFraction = 0.025f;
			tuning.UseMeshCoverage = true;
			tuning.GapFillCopies = 8;
			tuning.VariantSalt = salt;
			return tuning;
		}

		/// <summary>
		/// Starts from RimResource, then replaces most of its values: CoverageLayers 1.6 becomes 3
		/// and OverlapPenalty 0.25 becomes 0.05. RimFirstCopies 16 is kept.
		/// </summary>
		private static PileItemTuning LeatherProfile()
		{
			PileItemTuning tuning = RimResource(36, 24, 0.62f, 12f, 16);
			tuning.PreferredScale = 1.15f;
			tuning.LayFlat = true;
			tuning.RimScaleMultiplier = 0.55f;
			tuning.SurfaceHeight = 0.105f;
			tuning.HeightVariation = 0.006f;
			tuning.MoundHeight = 0.006f;
			tuning.PositionVariation = 0.035f;
			tuning.ScaleVariation = 0.08f;
			tuning.MaximumProjectionOverlap = 1f;
			tuning.OverlapPenalty = 0.05f;
			tuning.CoverageLayers = 3f;
			tuning.SeparateUnderlay = true;
			tuning.UnderlayDropFraction = 0.20f;
			tuning.UnderlayMaxDropFraction = 0.035f;
			tuning.UseMeshCoverage = true;
			tuning.GapFillCopies = 8;
			tuning.VariantSalt = 763841443U;
			return tuning;
		}

		private static PileItemTuning CoinsProfile()
		{
			// Upper 32 derives OuterCopies 21 and MiddleCopies 6. SurfaceHeight and
			// HeightVariation are cut well below the defaults.
			PileItemTuning tuning = Packed(32, 18, 1f, 0.46f, 5f);
			tuning.SurfaceHeight = 0.07f;
			tuning.HeightVariation = 0.003f;
			tuning.CoverageLayers = 1.6f;
			tuning.MoundHeight = 0.015f;
			return tuning;
		}

		private static PileItemTuning OatProfile()
		{
			PileItemTuning tuning = Packed(32, 16, 1f, 0.46f, 6f);
			tuning.RelativeScale = 0.5f;
			tuning.SurfaceHeight = 0.06f;
			tuning.HeightVariation = 0.003f;
			tuning.CoverageLayers = 1.6f;
			return tuning;
		}

		/// <summary>
		/// Edge 0 is stored as an explicit zero, not null. Upper 80 derives OuterCopies 53 and
		/// MiddleCopies 16.
		/// </summary>
		private static PileItemTuning WoodProfile()
		{
			PileItemTuning tuning = Vertical(80, 0, 0.5f, 30f, false);
			tuning.PreservePreferredScale = true;
			tuning.TiltBias = 3f;
			tuning.HeightFactor = 1.15f;
			tuning.CoverageLayers = 1.8f;
			tuning.OverlapPenalty = 0.55f;
			tuning.MaximumProjectionOverlap = 0.18f;
			return tuning;
		}

		/// <summary>
		/// Base for Onion, Poteitr and RaisedProduce. Its preferred scale of 0.65 comes with
		/// PreservePreferredScale, and BottomHeight 0.06 replaces the 0.04 default.
		/// </summary>
		private static PileItemTuning ProduceProfile()
		{
			PileItemTuning tuning = Packed(36, 20, 0.65f, 0.46f, 30f);
			tuning.PreservePreferredScale = true;
			tuning.ScaleVariation = 0.230769251f;
			tuning.CoverageLayers = 1.6f;
			tuning.OverlapPenalty = 0.45f;
			tuning.HeightVariation = 0.018f;
			tuning.AnchorToBottom = true;
			tuning.BottomHeight = 0.06f;
			return tuning;
		}

		private static PileItemTuning YggdrasilWoodProfile()
		{
			// Raises UpperCopies to 96 without touching OuterCopies and MiddleCopies, which stay
			// at the 53 and 16 derived from the wood profile's 80.
			PileItemTuning tuning = WoodProfile();
			tuning.UpperCopies = 96;
			tuning.MaximumProjectionOverlap = 0.33f;
			tuning.OverlapPenalty = 0.34f;
			tuning.CoverageLayers = 2.3f;
			return tuning;
		}

		private static PileItemTuning OnionProfile()
		{
			// All four counts are set here because ProduceProfile derived Outer 24 and Middle 7
			// from its upper count of 36.
			PileItemTuning tuning = ProduceProfile();
			tuning.UpperCopies = 32;
			tuning.EdgeCopies = 18;
			tuning.OuterCopies = 21;
			tuning.MiddleCopies = 6;
			tuning.CoverageLayers = 1.4f;
			tuning.PackedTilt = 55f;
			tuning.HeightVariation = 0.045f;
			tuning.PositionVariation = 0.05f;
			tuning.SurfaceHeight = 0.31f;
			tuning.BottomHeight = 0.025f;
			tuning.MaximumProjectionOverlap = 0.55f;
			tuning.VariantSalt = 1938613545U;
			return tuning;
		}

		private static PileItemTuning PoteitrProfile()
		{
			// The two subtractions are relative to ProduceProfile: SurfaceHeight 0.34 becomes 0.30
			// and BottomHeight 0.06 becomes 0.02. Changing either base value therefore shifts this
			// profile as well.
			PileItemTuning tuning = ProduceProfile();
			tuning.SurfaceHeight -= 0.04f;
			tuning.BottomHeight -= 0.04f;
			tuning.ScaleVariation = 0.307692319f;
			tuning.PackedTilt = 55f;
			tuning.HeightVariation = 0.055f;
			tuning.PositionVariation = 0.06f;
			tuning.MaximumProjectionOverlap = 0.6f;
			tuning.OverlapPenalty = 0.55f;
			tuning.VariantSalt = 2755628311U;
			return tuning;
		}

		private static PileItemTuning ChickenProfile()
		{
			// Upper 18 derives OuterCopies 12 and MiddleCopies 3, with bottom anchoring and
			// lay-flat placement added.
			PileItemTuning tuning = Packed(18, 10, 0.65f, 0.6f, 12f);
			tuning.LayFlat = true;
			tuning.CoverageLayers = 1.25f;
			tuning.OverlapPenalty = 0.55f;
			tuning.AnchorToBottom = true;
			return tuning;
		}

		/// <summary>
		/// RimFirstCopies takes the caller's count: FrostCore passes 10 and LeatherProfile passes
		/// 16.
		/// </summary>
		private static PileItemTuning RimResource(int upper, int edge, float footprint, float tilt, int rimCopies)
		{
			PileItemTuning tuning = Packed(upper, edge, 1f, footprint, tilt);
			tuning.RimFirstCopies = rimCopies;
			tuning.CoverageLayers = 1.6f;
			tuning.OverlapPenalty = 0.25f;
			return tuning;
		}

		private static PileItemTuning AmberProfile()
		{
			// Differs from the AmberPearl entry only in a tilt of 26 instead of 25 and an overlap
			// penalty of 0.85 instead of Controlled's 0.65.
			PileItemTuning tuning = Controlled(18, 10, 0.5f, 26f);
			tuning.OverlapPenalty = 0.85f;
			return tuning;
		}

		/// <summary>
		/// Inherits the bait chain's bottom anchoring, 0.035 mound, 0.9 height factor and 0.006
		/// height variation. It then replaces the counts, footprint, tilt and coverage.
		/// </summary>
		private static PileItemTuning FeatherProfile()
		{
			PileItemTuning tuning = BaitProfile();
			tuning.UpperCopies = 40;
			tuning.OuterCopies = 26;
			tuning.MiddleCopies = 8;
			tuning.EdgeCopies = 24;
			tuning.MaximumFootprint = 0.42f;
			tuning.PackedTilt = 20f;
			tuning.CoverageLayers = 2f;
			return tuning;
		}

		/// <summary>
		/// Packed with a fixed OverlapPenalty of 0.65 and HeightVariation of 0.022. The table uses
		/// it for stones, coal, cones and similar loose items.
		/// </summary>
		private static PileItemTuning Controlled(int upper, int edge, float footprint, float tilt)
		{
			PileItemTuning tuning = Packed(upper, edge, 1f, footprint, tilt);
			tuning.OverlapPenalty = 0.65f;
			tuning.HeightVariation = 0.022f;
			return tuning;
		}

		private static PileItemTuning DenseCrystal()
		{
			PileItemTuning tuning = Packed(30, 18, 1f, 0.46f, 55f);
			tuning.SurfaceHeight = 0.22f;
			tuning.CoverageLayers = 1.25f;
			tuning.HeightVariation = 0.035f;
			tuning.PositionVariation = 0.05f;
			return tuning;
		}

		/// <summary>
		/// Shared by every TurretBolt or Arrow name. Upper 64 derives OuterCopies 42 and
		/// MiddleCopies 12.
		/// </summary>
		private static PileItemTuning BallistaProfile()
		{
			PileItemTuning tuning = Vertical(64, 24, 0.95f, 30f, false);
			tuning.MaximumHeight = 1.7f;
			tuning.MaximumFootprint = 0.5f;
			tuning.SurfaceHeight = 0.36f;
			tuning.HeightFactor = 1.15f;
			tuning.CoverageLayers = 1.5f;
			tuning.OverlapPenalty = 0.55f;
			tuning.TiltBias = 2f;
			return tuning;
		}

		/// <summary>
		/// Stored offsets are in units of the diameter passed in: an entry of (0.5, 0, 0) with
		/// diameter 0.4 yields (0.2, 0, 0). An index with no entry gives zero.
		/// </summary>
		internal Vector3 UpperPositionOffset(int index, float diameter)
		{
			return ScaledOffset(UpperPositionOffsets, index, diameter);
		}

		internal Vector3 EdgePositionOffset(int index, float diameter)
		{
			return ScaledOffset(EdgePositionOffsets, index, diameter);
		}

		/// <summary>
		/// Unlike the position offsets, rotation offsets come back unscaled. The null test matters
		/// because the dictionary fields are internal and writable, so another class could set them
		/// to null.
		/// </summary>
		internal Vector3 CopyRotationOffset(int index)
		{
			Vector3 offset;
			if (PerCopyRotationOffsets == null || !PerCopyRotationOffsets.TryGetValue(index, out offset))
				return Vector3.zero;
			return offset;
		}

		/// <summary>
		/// A null dictionary and an absent index both yield Vector3.zero. A profile whose
		/// dictionaries stay empty therefore places every copy with no offset.
		/// </summary>
		private static Vector3 ScaledOffset(Dictionary<int, Vector3> offsets, int index, float diameter)
		{
			Vector3 offset;
			if (offsets == null || !offsets.TryGetValue(index, out offset))
				return Vector3.zero;
			return offset * diameter;
		}
	}
}
