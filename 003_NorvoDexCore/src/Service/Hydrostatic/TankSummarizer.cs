/*
 * Loads tank data from a tanks.json file and keeps per-tank and summed results as
 * invariant-culture strings in one NameValueCollection that all methods share. Tanks come from two
 * lists: table tanks, whose centres and free surface moment are interpolated from their current
 * mass, and tanks with fixed values. InitializeUserAttributesToTankBlock writes each tank's
 * entries under a key prefix made of a three-digit id and the name. SummarizeTanks reads those
 * entries back to write per-fluid totals and an all-tank COMPARTMENTS total, so the per-tank
 * entries must be present first. getTankList runs the summary and turns selected totals and the
 * ballast tanks into Tank objects.
 */
using NorvoDex.Core.Dto.Hydrostatic;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorvoDex.Core.Service.Hydrostatic
{
    public class TankSummarizer
    {
        /// <summary>
        /// The caller supplies this collection; it is updated in place and returned by the public
        /// methods, so the caller's object holds the same results.
        /// </summary>
        NameValueCollection TankBlockUserAttributes;
        BilinearInterpolator BilinearInterpolator = new BilinearInterpolator();
        /// <summary>
        /// Both lists stay null if tanks.json deserializes to null, and any method that then
        /// enumerates them throws.
        /// </summary>
        List<TankTable> TankTables;
        List<TankValues> TanksWithFixValues;
        

        public TankSummarizer(string directoryPath, NameValueCollection tankBlockValues) 
        {
            this.TankBlockUserAttributes = tankBlockValues;
            this.LoadTankData(directoryPath);
        }

        /// <summary>
        /// Summarizes all tanks by:
        /// 
        /// 1. Adding Tank Totals per fluid type to results
        /// 2. Adding Compartment Totals by type to TankBlockUserAttributes
        /// 
        /// </summary>
        /// <returns></returns>
        public NameValueCollection SummarizeTanks()
        {
            addTankTotalsToResults("100 TOTAL W.BALLAST", "waterballast");
            addTankTotalsToResults("200 TOTAL HFO", "hfo");
            addTankTotalsToResults("300 TOTAL GASOIL", "gasoil");
            addTankTotalsToResults("400 TOTAL LUBOIL", "luboil");
            addTankTotalsToResults("600 TOTAL VARIES", "varies");
            addTankTotalsToResults("500 TOTAL FRESHWATER", "freshwater");
            addTankTotalsToResults("700 TOTAL MISC", "misc");

            addCompartmentTotalsToTankBlockUserAttributes();

            return this.TankBlockUserAttributes;
        }

        private void addCompartmentTotalsToTankBlockUserAttributes()
        {
            // Every tank from both lists, whatever its fluid, goes into COMPARTMENTS. Keys use the
            // padded id: for example, id 7 named FORE PEAK gives "007 FORE PEAK".
            var tanktableCompartments = this.TankTables.Select(t => t.TankId.ToString("D3") + " " + t.TankName).ToList();
            var tanksValuesCompartments = this.TanksWithFixValues.Select(t => t.TankId.ToString("D3") + " " + t.TankName).ToList();
            var allTankNames = tanktableCompartments.Concat(tanksValuesCompartments);
            this.addTankTotalsToResults("COMPARTMENTS", allTankNames);
        }

        /// <summary>
        /// Picks the tanks from both lists whose Fluid equals the given type exactly
        /// (case-sensitive) and passes their key prefixes to the summing overload. A type with no
        /// tanks still writes zero totals.
        /// </summary>
        private void addTankTotalsToResults(string tankBlockUserAttributeTotal, string tankFluidType)
        {
            // Get All Tank Names by fluid type
            var tanktableCompartments = this.TankTables.Where(t => t.Fluid == tankFluidType).Select(t => t.TankId.ToString("D3") + " " + t.TankName).ToList();
            var tanksValuesCompartments = this.TanksWithFixValues.Where(t => t.Fluid == tankFluidType).Select(t => t.TankId.ToString("D3") + " " + t.TankName).ToList();
            var allTankNames = tanktableCompartments.Concat(tanksValuesCompartments);
            this.addTankTotalsToResults(tankBlockUserAttributeTotal, allTankNames);
        }

        private void addTankTotalsToResults(string tankBlockUserAttributeTotal, IEnumerable<string> allTankNames)
        {
            double totalMass = 0;
            double momentMass = 0;
            double momentMassCog = 0;
            double momentMassVcg = 0;
            double totalFSM = 0;

            foreach (var tankName in allTankNames)
            {

                // Each value is parsed from the rounded string written by
                // InitializeUserAttributesToTankBlock. A missing key makes the collection return
                // null, and double.Parse then throws.
                var fill = double.Parse(this.TankBlockUserAttributes[$"{tankName} Fill [%]"], CultureInfo.InvariantCulture);
                var mass = double.Parse(this.TankBlockUserAttributes[$"{tankName} Mass [t]"], CultureInfo.InvariantCulture);
                var lcg = double.Parse(this.TankBlockUserAttributes[$"{tankName} LCG [m]"], CultureInfo.InvariantCulture);
                var tcg = double.Parse(this.TankBlockUserAttributes[$"{tankName} TCG [m]"], CultureInfo.InvariantCulture);
                var vcg = double.Parse(this.TankBlockUserAttributes[$"{tankName} VCG [m]"], CultureInfo.InvariantCulture);
                var fsm = double.Parse(this.TankBlockUserAttributes[$"{tankName} FSM [tm]"], CultureInfo.InvariantCulture);

                totalFSM += fsm;
                totalMass += mass;
                // Each moment is position times mass: momentMass is longitudinal, momentMassCog is
                // transverse and momentMassVcg is vertical.
                momentMass += lcg*mass;
                momentMassCog += tcg*mass;
                momentMassVcg += vcg*mass;
            }
            // A zero total mass gives centres of 0 instead of dividing. Example: 10 t at LCG 5 and
            // 30 t at LCG 9 give a moment of 320 and an LCG of 8.
            var lcgTotal = totalMass > 0 ? momentMass / totalMass : 0;
            var vcgTotal = totalMass > 0 ? momentMassVcg / totalMass : 0;
            var tcgTotal = totalMass > 0 ? momentMassCog / totalMass : 0;

            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} Mass [t]", Math.Round(totalMass,1).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} LCG [m]", Math.Round(lcgTotal,2).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} VCG [m]", Math.Round(vcgTotal, 2).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} TCG [m]", Math.Round(tcgTotal, 2).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} MomL [tm]", Math.Round(momentMass, 1).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} MomT [tm]", Math.Round(momentMassCog, 1).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} MomV [tm]", Math.Round(momentMassVcg, 1).ToString(CultureInfo.InvariantCulture));
            this.TankBlockUserAttributes.Set($"{tankBlockUserAttributeTotal} FSM [tm]", Math.Round(totalFSM, 1).ToString(CultureInfo.InvariantCulture));

        }

        public NameValueCollection InitializeUserAttributesToTankBlock()
        {
            foreach (var tank in this.TankTables)
            {
                // make a string that combines tankid 000 and tank name
                var tankName = tank.TankId.ToString("D3") + " " + tank.TankName;

                // Fill is the current mass as a percentage of the last entry in the Mass table: 50
                // t against 200 t gives 25.
                var fill = tank.CurrentMass / tank.Mass[tank.Mass.Length - 1] * 100;
                // GetIndex turns the current mass into a fractional row of the Mass table, clamped
                // to its first and last values; BinarySearch needs the table in ascending order.
                // That same row is then applied to each other column. Example: Mass [0, 100, 200]
                // and 150 t give 1.5, so LCG lands halfway between Lcg[1] and Lcg[2].
                var interpolationIndex = this.BilinearInterpolator.GetIndex(tank.Mass, tank.CurrentMass);
                var lcg = this.BilinearInterpolator.Interpolate1d(tank.Lcg, interpolationIndex);
                var tcg = this.BilinearInterpolator.Interpolate1d(tank.Tcg, interpolationIndex);
                var vcg = this.BilinearInterpolator.Interpolate1d(tank.Vcg, interpolationIndex);
                var fsm = this.BilinearInterpolator.Interpolate1d(tank.Fsm, interpolationIndex);

                this.TankBlockUserAttributes.Set($"{tankName} Fill [%]", Math.Round(fill, 1).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} Density [t/m3]", Math.Round(tank.Density, 3).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} Mass [t]", Math.Round(tank.CurrentMass,1).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} LCG [m]", Math.Round(lcg,2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} VCG [m]", Math.Round(vcg,2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} TCG [m]", Math.Round(tcg,2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} FSM [tm]", Math.Round(fsm,1).ToString(CultureInfo.InvariantCulture));
            }

            foreach (var tank in this.TanksWithFixValues)
            {
                // make a string that combines tankid 000 and tank name
                var tankName = tank.TankId.ToString("D3") + " " + tank.TankName;

                // Fixed-value tanks already hold their fill, mass and centres, so they are only
                // rounded and written under the same keys as the table tanks.
                var tankFill = tank.Fill;

                this.TankBlockUserAttributes.Set($"{ tankName} Fill [%]", Math.Round(tankFill,1).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} Density [t/m3]", Math.Round(tank.Density, 3).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} Mass [t]", Math.Round(tank.Mass, 1).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} LCG [m]", Math.Round(tank.Lcg, 2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} VCG [m]", Math.Round(tank.Vcg, 2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} TCG [m]", Math.Round(tank.Tcg, 2).ToString(CultureInfo.InvariantCulture));
                this.TankBlockUserAttributes.Set($"{tankName} FSM [tm]", Math.Round(tank.Fsm, 1).ToString(CultureInfo.InvariantCulture));
            }

            return this.TankBlockUserAttributes;
        }

        public List<Tank> getTankList()
        {
            // Recomputes every total first, so the keys read below exist and match the current
            // per-tank entries.
            SummarizeTanks();
            // The six non-ballast fluid totals come first. Ballast is added tank by tank below, so
            // its 100 TOTAL W.BALLAST sum is not used here.
            List<Tank> tanksTotalsByFluidType = new List<Tank> 
            { 
                this.getCompartment("600 TOTAL VARIES"),
                this.getCompartment("300 TOTAL GASOIL"),
                this.getCompartment("400 TOTAL LUBOIL"),
                this.getCompartment("500 TOTAL FRESHWATER"),
                this.getCompartment("200 TOTAL HFO"),
                this.getCompartment("700 TOTAL MISC") 
            };

            List<Tank> tanksWithFixValues = this.TanksWithFixValues.Where(t => t.Fluid.Equals("waterballast")).Select(t => getCompartment(t.TankId.ToString("D3") + " " + t.TankName)).ToList();
            tanksTotalsByFluidType.AddRange(tanksWithFixValues);

            // Table-based ballast tanks follow the fixed-value ones and are the only entries
            // marked hasTankTables.
            List<Tank> tanksFromTankTables = this.TankTables.Where(t => t.Fluid.Equals("waterballast")).Select(t => getCompartment(t.TankId.ToString("D3") + " " + t.TankName)).ToList();
            tanksFromTankTables.ForEach(t => t.hasTankTables = true);
            tanksTotalsByFluidType.AddRange(tanksFromTankTables);


            return tanksTotalsByFluidType;
        }

        /// <summary>
        /// Builds a Tank from the five stored values for a key prefix, using LCG, TCG and VCG as X,
        /// Y and Z. The id, name and fluid type are the same constants for every prefix.
        /// </summary>
        public Tank getCompartment(string compartment)
        {
            var lcg = double.Parse(TankBlockUserAttributes[$"{compartment} LCG [m]"], CultureInfo.InvariantCulture);
            var tcg = double.Parse(TankBlockUserAttributes[$"{compartment} TCG [m]"], CultureInfo.InvariantCulture);
            var vcg = double.Parse(TankBlockUserAttributes[$"{compartment} VCG [m]"], CultureInfo.InvariantCulture);
            var mass = double.Parse(TankBlockUserAttributes[$"{compartment} Mass [t]"], CultureInfo.InvariantCulture);
            var fsm = double.Parse(TankBlockUserAttributes[$"{compartment} FSM [tm]"], CultureInfo.InvariantCulture);

            Rhino.Geometry.Point3d cog = new Rhino.Geometry.Point3d(lcg, tcg, vcg);
            return new Tank(0, "compartment", mass, cog, fsm, fluidType: "600 TOTAL VARIES");
        }

        private void LoadTankData(string shipDirectory)
        {
            // Any read or deserialization failure, including a missing file, is rethrown as a
            // plain Exception that carries only the original message and not the original
            // exception. Because the constructor calls this method, construction fails too.
            try
            {
                // Read the tanktables
                string tanktablesJson = File.ReadAllText(Path.Combine(shipDirectory, "tanks.json"));

                // Full deserialization
                var tanktableAndValues = JsonSerializer.Deserialize<TankTableListDTO>(tanktablesJson);

                if (tanktableAndValues != null)
                {
                    this.TankTables = tanktableAndValues.TankTables;
                    this.TanksWithFixValues = tanktableAndValues.TanksWithFixValue;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error loading tank tables: {ex.Message}");
            }
        }
    }
}
