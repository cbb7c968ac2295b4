/*
 * Fills water-ballast tanks step by step until trim, heel and corrected GM meet fixed limits, then
 * writes per-tank and total ballast figures into the hydrostatic results. LoadTankData must supply
 * the tank tables before OptimizeBallast runs. Each pass merges the current ballast into one
 * summary tank and adds it to the fixed tanks. The hydrostatic calculator then computes results
 * for that list. The ballast tanks are ranked by a score built from those results and the pass's
 * criterion flags, and mass is added to the best tank that is not full.
 */
using System.Text.Json;
using Rhino.Collections;
using Rhino.Geometry;

using NorvoDex.Core.Dto.Hydrostatic;
using NorvoDex.Core.Service.Abstraction;
using static System.Math;

namespace NorvoDex.Core.Service.Hydrostatic
{
    public class Autoballast : IAutoballast
    {
        /// <summary>
        /// Holds the latest hydrostatic result. The scoring and the final report both read this
        /// same dictionary, and the report also extends it, so it only has content after
        /// OptimizeBallast has run at least one pass.
        /// </summary>
        private ArchivableDictionary tankFillResults;
        private List<TankTable> TankTables;
        private List<Tank> TankListWithoutModifyableTanks;
        private Tank wbSumTanks;
        /// <summary>
        /// These flags hold the criteria of the last pass. The scoring weights a criterion only
        /// while its flag is false, so a criterion that is already met no longer steers which tank
        /// is filled.
        /// </summary>
        private bool trimIsOk = false;
        private bool heelIsOk = false;
        private bool gmIsOk = false;
        private bool maxDraftIsOk = false;
        private bool tankFilled = false;
        private BilinearInterpolator hydroInterpolator = new BilinearInterpolator();
        private readonly IHydrostaticCalculator _hydroCalculator;

        /// <summary>
        /// Only tanks with hasTankTables false are kept. Tanks with tables take part in each pass
        /// only through the single summary tank.
        /// </summary>
        public Autoballast(IHydrostaticCalculator hydroCalculator, List<Tank> tanks)
        {
            _hydroCalculator = hydroCalculator;
            // Filter out tanks that will be modified with tank plots,
            // all other tanks are not modifyable and need to be added in each iteration
            TankListWithoutModifyableTanks = tanks.Where(t => !t.hasTankTables).ToList();
        }

        public void LoadTankData(string shipDirectory)
        {
            try
            {
                string tanksJson = File.ReadAllText(Path.Combine(shipDirectory, "tanks.json"));
                var loaded = JsonSerializer.Deserialize<TankTableListDTO>(tanksJson);
                // A null deserialization result keeps any tables that were loaded earlier.
                if (loaded is not null)
                    TankTables = loaded.TankTables;
            }
            catch (Exception ex)
            {
                // Any read or parse failure surfaces as a plain Exception that carries the
                // original message text.
                throw new Exception("Error loading tank tables: " + ex.Message);
            }
        }

        /// <summary>
        /// Every run starts from empty ballast tanks, so repeated calls do not build on earlier
        /// fills. It throws when the loop ends with the draft beyond its maximum or a criterion
        /// still failing, for example once all ballast tanks are full.
        /// </summary>
        public ArchivableDictionary OptimizeBallast()
        {
            // Create a list of tables for the ballast water tanks
            var balTableList = TankTables.Where(t => t.Fluid == "waterballast").ToList();

            // Reset fill status of all WB tanks to 0
            balTableList.ForEach(t => { t.CurrentMass = 0; });

            // 3. WHILE trim, heeling and gm not ok and max draft not exceeded:
            do
            {
                // 3.1 SUMMARIZE WB TANKS TO ONE SUM ORIGINIATING FROM TANK NO 0 AND ADD TO TANK LIST                
                Tank wbSumTank = calculateTankMassCogAndFSM();

                // Create new list and add ballast sum tanks to it
                List<Tank> newTankList = new List<Tank>(TankListWithoutModifyableTanks);
                // A fresh list each pass leaves the fixed tank list untouched, so only the newest
                // summary tank is ever included.
                newTankList.Add(wbSumTank);

                // 3.2 CALCULATE HYDROSTATIC VALUES FOR SHIP WITH ORIGINAL LIST OF TANKS
                _hydroCalculator.SetTankList(newTankList);
                tankFillResults = _hydroCalculator.Calculate();

                // 3.3 FIND WB TANK WITH BIGGEST TRIM/HEEL/GM EFFECT
                // 3.4 FILL TANKS - MAX 100% FILL TANKS

                // Sort and create a sorted list of tables by calculating potential for increasing fill level
                var sortedBallastTankList = balTableList.OrderByDescending(getBallastTankAttractivenessForNextFill);

                // Check criteria
                double trim = tankFillResults.GetDouble("trim");
                double heel = tankFillResults.GetDouble("heeling");
                double gm = tankFillResults.GetDouble("gm corr.");
                double gmMin = tankFillResults.GetDouble("gm min");
                double draftAtAP = tankFillResults.GetDouble("draft at AP");
                double draftForwardsPP = tankFillResults.GetDouble("draft at lpp_2");
                double maxDraft = tankFillResults.GetDouble("max draft at lpp_2");

                // Trim must be within -1..0 m and heel within ±1.
                trimIsOk = trim >= -1 && trim <= 0;
                heelIsOk = heel >= -1 && heel <= 1;
                gmIsOk = gm >= gmMin;
                // The draft is checked at the lpp_2 station. A failed draft check stops the loop
                // even when tanks could still be filled.
                maxDraftIsOk = draftForwardsPP <= maxDraft;

                // Only while a criterion fails, at most one tank gains mass per iteration: the most
                // attractive tank that is not yet full. If every tank is full, no mass is added
                // and the search ends.
                tankFilled = (trimIsOk == false || heelIsOk == false || gmIsOk == false) && ballastSelectedTanks(sortedBallastTankList);
            }
            while (tankFilled && maxDraftIsOk);
            // The loop also ends when all criteria are met, because no tank is filled then. In
            // that case, with the draft within its limit, nothing is thrown.
            if (!maxDraftIsOk || trimIsOk == false || heelIsOk == false || gmIsOk == false)
                throw new Exception("Autoballast optimization did not converge before reaching max Draft or filling all ballast tanks. " +
                        "Violated criteria after optimization:" +
                        (trimIsOk ? "" : $"trim={tankFillResults.GetDouble("trim"):F2} not between -1m and 0m, ") +
                        (heelIsOk ? "" : $"heel={tankFillResults.GetDouble("heeling"):F2}not between -1 and +1°, ") +
                        (gmIsOk ? "" : $"gm_corr={tankFillResults.GetDouble("gm corr."):F2} below {tankFillResults.GetDouble("gm min"):F2}, "));

            // This runs only after success, so the per-tank entries describe the final fill state.
            addWaterBallastTanks();

            return tankFillResults;
        }

        private void addWaterBallastTanks()
        {
            // Add totals of cargo tanks to ArchivableDictionary
            double totalMass = 0;
            double totalLcg = 0;
            double totalTcg = 0;
            double totalVcg = 0;
            double totalFsm = 0;

            foreach (var t in TankTables.Where(t => t.Fluid == "waterballast").ToList())
            {
                // TankId 7 gives the key prefix "007". D3 pads the id to three digits.
                string tankKey = t.TankId.ToString("D3") + " " + t.TankName;
                double tankIndex = hydroInterpolator.GetIndex(t.Mass, t.CurrentMass);
                double tankMass = hydroInterpolator.Interpolate1d(t.Mass, tankIndex);
                double tankLcg = hydroInterpolator.Interpolate1d(t.Lcg, tankIndex);
                double tankTcg = hydroInterpolator.Interpolate1d(t.Tcg, tankIndex);
                double tankVcg = hydroInterpolator.Interpolate1d(t.Vcg, tankIndex);
                double tankFsm = hydroInterpolator.Interpolate1d(t.Fsm, tankIndex);
                // The fill is relative to the last Mass entry. An interpolated mass of 150 against
                // a last entry of 300 reports 50.0.
                double tankFill = tankMass / t.Mass[^1] * 100;

                // FSM is summed directly. The centres are accumulated as mass-weighted moments and
                // divided by the total mass afterwards.
                totalFsm += tankFsm;

                totalMass += tankMass;
                totalLcg += tankLcg * tankMass;
                totalTcg += tankTcg * tankMass;
                totalVcg += tankVcg * tankMass;

                tankFillResults.Set(tankKey + " Density [t/m3]", Round(t.Density, 3));
                tankFillResults.Set(tankKey + " Fill [%]", Round(tankFill, 1));
                tankFillResults.Set(tankKey + " Mass [t]", Round(tankMass, 1));
                tankFillResults.Set(tankKey + " LCG [m]", Round(tankLcg, 2));
                tankFillResults.Set(tankKey + " VCG [m]", Round(tankVcg, 2));
                tankFillResults.Set(tankKey + " TCG [m]", Round(tankTcg, 2));
                tankFillResults.Set(tankKey + " FSM [tm]", Round(tankFsm, 1));

            }

            // The Mom entries are the raw moment sums of mass times centre, taken before any
            // division.
            tankFillResults.Set("100 TOTAL W.BALLAST Mass [t]", Round(totalMass, 1));
            // With no ballast the centres are set to 0 instead of dividing by zero.
            tankFillResults.Set("100 TOTAL W.BALLAST LCG [m]", totalMass > 0 ? Round((totalLcg / totalMass), 2) : 0);
            tankFillResults.Set("100 TOTAL W.BALLAST VCG [m]", totalMass > 0 ? Round((totalVcg / totalMass), 2) : 0);
            tankFillResults.Set("100 TOTAL W.BALLAST TCG [m]", totalMass > 0 ? Round((totalTcg / totalMass), 2) : 0);
            tankFillResults.Set("100 TOTAL W.BALLAST MomL [tm]", Round(totalLcg, 1));
            tankFillResults.Set("100 TOTAL W.BALLAST MomV [tm]", Round(totalVcg, 1));
            tankFillResults.Set("100 TOTAL W.BALLAST MomT [tm]", Round(totalTcg, 1));
            tankFillResults.Set("100 TOTAL W.BALLAST FSM [tm]", Round(totalFsm, 1));

        }
        /// <summary>
        /// Walks the ranked tanks and adds 1 mass unit to the first one below its last Mass entry.
        /// It returns false when every tank is already full.
        /// </summary>
        private bool ballastSelectedTanks(IEnumerable<TankTable> sortedTankList)
        {
            // 3.4.3 
            foreach (TankTable tank in sortedTankList)
            {
                if (tank.CurrentMass >= tank.Mass[^1])
                {
                    continue;
                }
                // Min stops the step from overshooting: a tank at 299.5 with a last entry of 300
                // ends at exactly 300.
                tank.CurrentMass = Min(tank.Mass[^1], tank.CurrentMass + 1); // Min is mass, not 100%
                return true;
            }

            return false;
        }

        /// <summary>
        /// The score is the sum of three terms, each dropped once its criterion is met. The GM term
        /// uses the tank's Vcg against the displacement VCG. The trim term uses the first Lcg
        /// relative to lcb, signed by trim. The heel term uses the first Tcg divided by -10, signed
        /// by the displacement TCG.
        /// </summary>
        private double getBallastTankAttractivenessForNextFill(TankTable tank)
        {
            double kgm = tankFillResults.GetDouble("DISPLACEMENT VCG [m]");
            double lbpBuoyancy = tankFillResults.GetDouble("lcb");
            double trim = tankFillResults.GetDouble("trim");
            double heel = tankFillResults.GetDouble("DISPLACEMENT TCG [m]");

            double interp = hydroInterpolator.GetIndex(tank.Mass, tank.CurrentMass);
            double originalKgm1 = tank.Vcg[0];
            double originalKgmDelta = hydroInterpolator.Interpolate1d(tank.Vcg, interp) - originalKgm1;
            // The Vcg shift since the first table row is doubled. With Vcg[0] at 1.0 and a current
            // Vcg of 1.5, relativeKgm is 2.0, and with kgm at 10 the GM term is (10 - (1.0 + 2.0))
            // / 10 = 0.7.
            double relativeKgm = originalKgm1 + (originalKgmDelta * 2);

            // The flags read here are those of the current pass. OrderByDescending in
            // OptimizeBallast is deferred, so the ranking only happens when ballastSelectedTanks
            // enumerates it, after the flags are set.
            var tankresult = 
            (gmIsOk ? 0 : (kgm - (tank.Vcg[0] + relativeKgm)) / kgm) +
            (trimIsOk ? 0 : (lbpBuoyancy - tank.Lcg[0]) / lbpBuoyancy * Sign(trim)) +
            (heelIsOk ? 0 : (tank.Tcg[0] / -10) * Sign(heel));

            return tankresult;
        }

        /// <summary>
        /// Builds the summary tank with id 0. Its mass is the sum of CurrentMass, its centre is the
        /// CurrentMass-weighted mean of the interpolated centres, and its FSM is the sum of the
        /// interpolated FSMs.
        /// </summary>
        private Tank calculateTankMassCogAndFSM()
        {
            double fsm = 0;
            double totalMass = 0;
            Point3d cog = new Point3d();
            Point3d result;

            // 3.1.1
            var balTableList = TankTables.Where(t => t.Fluid == "waterballast").ToList();

            foreach (var tank in balTableList)
            {
                double currentMass = tank.CurrentMass;
                // The index that GetIndex returns for CurrentMass in the Mass table is used to
                // read the Lcg, Tcg, Vcg and Fsm tables at the same position.
                double interpolatePosition = hydroInterpolator.GetIndex(tank.Mass, tank.CurrentMass);

                double lcg = hydroInterpolator.Interpolate1d(tank.Lcg, interpolatePosition);
                double tcg = hydroInterpolator.Interpolate1d(tank.Tcg, interpolatePosition);
                double vcg = hydroInterpolator.Interpolate1d(tank.Vcg, interpolatePosition);
                fsm += hydroInterpolator.Interpolate1d(tank.Fsm, interpolatePosition);
                totalMass += currentMass;
                // The weights are the stored CurrentMass, not a mass read from the table.
                cog += new Point3d(lcg, tcg, vcg) * currentMass;
            }

            // With all ballast tanks empty, the centre becomes the origin instead of dividing by
            // zero.
            result = totalMass == 0 ? new Point3d(0, 0, 0) : cog / totalMass;
            return new Tank(0,
                "sumModifyableWBTanks", totalMass, result, fsm, "waterballast");
        }


    }

}
