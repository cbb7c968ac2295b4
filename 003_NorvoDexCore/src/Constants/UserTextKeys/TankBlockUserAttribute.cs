/*
 * Attribute keys for stability data on the tank block: drafts, trim and GM limits with their check
 * keys, KG and hydrostatic values, GZ curve and wind criteria, per-tank column suffixes, load
 * group names, numbered tank totals and tank fluid types.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct TankBlockUserAttribute
{
    public const string IMO = "IMO";
    public const string DensitySeawater = "density seawater";
    public const string DraftAtAp = "draft at AP";
    public const string DraftAtFp = "draft at FP";
    public const string DraftAtLcf = "draft at lcf";
    public const string DraftAtLpp2 = "draft at lpp_2";
    public const string MaxDraftLpp2 = "max draft at lpp_2";
    /// <summary>
    /// Limits come in pairs with a "check" key, as "max draft at lpp_2" and "max draft at lpp_2
    /// check"; the aft draft, max trim and min trim limits follow the same pattern.
    /// </summary>
    public const string MaxDraftLpp2Check = "max draft at lpp_2 check";
    public const string DraftAftMin = "draft aft min";
    public const string DraftAftMinCheck = "draft aft min check";
    public const string MaxTrim = "max trim";
    public const string MaxTrimCheck = "max trim check";
    public const string MinTrim = "min trim";
    public const string MinTrimCheck = "min trim check";
    public const string FsCorr = "FS corr";
    public const string Gm = "gm";
    public const string GMMin = "gm min";
    /// <summary>
    /// Corrected values end with a full stop, "gm corr." and "kg corr.", which is part of the key.
    /// </summary>
    public const string GmCorr = "gm corr.";
    public const string Heeling = "heeling";
    public const string Kg = "kg";
    public const string KgCorr = "kg corr.";
    public const string Kmt = "kmt";
    public const string Lcb = "lcb";
    public const string Lcf = "lcf";
    public const string Lpp = "lpp";
    public const string MaxKG = "max KG";
    public const string Mct = "mct";
    public const string RollPeriod = "roll period";
    public const string Solas = "solas";
    public const string Tcp = "tcp";
    public const string Trim = "trim";
    /// <summary>
    /// Casing differs between keys: "KN" and "GZ" are upper case while "gm" and "kg" are lower
    /// case, so spell each key exactly as given.
    /// </summary>
    public const string Kn = "KN";
    public const string Gz = "GZ";
    public const string GZAngles = "GZ ANGLES";
    public const string MaxGZ = "Max GZ";
    public const string MaxGZAngle = "Max GZ Angle";
    public const string CargoWindArea = "Cargo Wind Area";
    public const string CargoWindAreaZ = "Cargo Wind Area Z";
    public const string WindArea = "Wind Area";
    public const string WindLever = "Wind Lever";
    public const string Lw1 = "Lw1";
    public const string Lw2 = "Lw2";
    public const string MaxPhi0 = "Max Phi0";
    public const string Phi0 = "Phi0";
    public const string AreaBDivideByAreaA = "Area B / Area A";
    public const string AreaGZ30 = "Area GZ 30";
    public const string AreaGZ40 = "Area GZ 40";
    public const string AreaGZ30_40 = "Area GZ 30-40";
    public const string GZ30 = "GZ 30";
    /// <summary>
    /// Check keys for the GZ area and angle criteria append " Check" to the value key, e.g. "Area
    /// GZ 30" and "Area GZ 30 Check".
    /// </summary>
    public const string AreaGZ30Check = "Area GZ 30 Check";
    public const string AreaGZ40Check = "Area GZ 40 Check";
    public const string AreaGZ30_40Check = "Area GZ 30-40 Check";
    public const string GZ30Check = "GZ 30 Check";
    public const string MaxGZAngleCheck = "Max GZ Angle Check";
    public const string IntactGMCheck = "Intact GM Check";
    public const string WindPhi0Check = "Wind Phi0 Check";
    public const string WindGZAreaCheck = "Wind GZ Area Check";
    public const string DamstabCheck = "Damstab Check";
    public const string ComplyText = "complyText";

    /// <summary>
    /// Each of these keys begins with a space and ends with its unit in brackets (t/m3, %, t, m or
    /// tm); the leading space is part of the key.
    /// </summary>
    public const string Density = " Density [t/m3]";
    public const string Fill = " Fill [%]";
    public const string Mass = " Mass [t]";
    public const string Lcg = " LCG [m]";
    public const string Vcg = " VCG [m]";
    public const string Tcg = " TCG [m]";
    public const string MomL = " MomL [tm]";
    public const string MomV = " MomV [tm]";
    public const string MomT = " MomT [tm]";
    public const string Fsm = " FSM [tm]";
    public const string Level = " Level [m]";

    /// <summary>
    /// Load group names, all in upper case.
    /// </summary>
    public const string Lightship = "LIGHTSHIP";
    public const string Deadweight = "DEADWEIGHT";
    public const string Cargo = "CARGO";
    public const string CargoInHold = "CARGO IN HOLD"; 
    public const string CargoOnDeck = "CARGO ON DECK";
    public const string Displacement = "DISPLACEMENT"; 
    public const string Compartments = "COMPARTMENTS";
    public const string Stores = "STORES";

    /// <summary>
    /// Tank totals start with a three-digit group number, 100 to 700 in steps of 100, which is part
    /// of the key text.
    /// </summary>
    public const string Ballast = "100 TOTAL W.BALLAST";
    public const string Hfo = "200 TOTAL HFO";
    public const string Gasoil = "300 TOTAL GASOIL";
    public const string Luboil = "400 TOTAL LUBOIL";
    public const string Freshwater = "500 TOTAL FRESHWATER";
    public const string Varies = "600 TOTAL VARIES";
    public const string Misc = "700 TOTAL MISC";
    public const string Tweendeck = "TWEENDECK";

    /// <summary>
    /// Seven lower-case fluid types, one for each numbered total above; water ballast is
    /// "waterballast", not "ballast".
    /// </summary>
    public const string TankFluidTypeWaterballast = "waterballast";
    public const string TankFluidTypeHfo = "hfo";
    public const string TankFluidTypeGasoil = "gasoil";
    public const string TankFluidTypeLuboil = "luboil";
    public const string TankFluidTypeFreshwater = "freshwater";
    public const string TankFluidTypeMisc = "misc";
    public const string TankFluidTypeVaries = "varies";
}
