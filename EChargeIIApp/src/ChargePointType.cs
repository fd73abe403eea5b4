/*
 * Lists the charge point models the app knows as numeric codes, with Unknown = 0 as the default
 * value of the enum.
 */
namespace EChargeIIApp
{
    public enum ChargePointType
    {
        Unknown = 0,
        /// <summary>
        /// Each code packs a group number into the upper 16 bits and a running index starting at 1
        /// into the lower 16 bits. For example, 131075 = 2 × 65536 + 3 is the third entry of group
        /// 2, and 786436 = 12 × 65536 + 4 is the fourth entry of group 12.
        /// </summary>
        abbEvLunicProS_V3_10_16 = 65537,
        abbEvLunicProM_V1_11 = 65538,
        abbTerraAc = 65539,
        ablEMH1_1W2201 = 131073,
        ablEMH1_1W1121 = 131074,
        ablEMH1_1W2221 = 131075,
        ablEMH1_basic_1W2208 = 131076,
        ebeeAll_V5_12 = 196609,
        kebaKeContactP30CSeries_V3_10_16 = 262145,
        kebaKeContactP30XSeries_V1_11 = 262146,
        mennekesAmtronXtra = 327681,
        mennekesAmtronPremium = 327682,
        mennekesAmtronProfessional_V_5_12 = 327683,
        mennekesAmedioProfessional_V_5_12 = 327684,
        mennekesAmtronChargeControl11 = 327685,
        mennekesAmtronChargeControl11C2 = 327686,
        mennekesAmtronCompact = 327687,
        stoehrBaseLineRTU = 393217,
        stoehrDesignLineRTU = 393218,
        stoehrDesignTowerRTU = 393219,
        heidelbergEnergyControl = 458753,
        heidelbergConnectHome = 458754,
        alfenEveSingleSLine = 524289,
        alfenEveSingleProLine = 524290,
        alfenEveDoubleProLine = 524291,
        eweGoWallboxSmartLight = 589825,
        eweGoWallboxSmart = 589826,
        schneiderEvLinkWallboxG4Smart = 655361,
        schrackIChargeCionHome = 720897,
        schrackIChargeCionSemipublic = 720898,
        schrackIChargeCionPro = 720899,
        goeChargerGemini = 786433,
        goeChargerGeminiFlex = 786434,
        goeChargerHomeFix = 786435,
        goeChargerHomePlus = 786436
    }
}
