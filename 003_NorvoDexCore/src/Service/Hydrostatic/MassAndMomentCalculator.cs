/*
 * Computes total mass, first moments and centres of gravity for groups of weights and stores them
 * as rounded numbers in a shared ArchivableDictionary, under keys such as "<GROUP> Mass [t]",
 * "<GROUP> MomL [tm]" and "<GROUP> LCG [m]". AggregateAndSave writes one group from a list of mass
 * and position pairs. SetTankList does the same for the COMPARTMENTS group and also stores that
 * group's summed FSM. The displacement and deadweight methods read those group keys back, add them
 * up and write combined entries, so each group they read must be saved before they run. Each
 * moment is mass times position per axis: X gives MomL, Y gives MomT and Z gives MomV.
 */
using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Linq;

namespace NorvoDex.Core.Service.Hydrostatic
{
    public class MassAndMomentCalculator
    {
        /// <summary>
        /// The caller passes this in and it is kept by reference, so every key written here is
        /// visible through the caller's dictionary.
        /// </summary>
        private readonly ArchivableDictionary hydroResults;

        public MassAndMomentCalculator(ArchivableDictionary hydroResults)
        {
            this.hydroResults = hydroResults;
        }

        /// <summary>
        /// Sums the masses and the mass-weighted positions, then divides the moment by the total
        /// mass to get the centre of gravity. A zero total returns the origin instead of dividing.
        /// Example: 10 t at (5, 0, 2) and 30 t at (9, 0, 4) give 40 t, a moment of (320, 0, 140)
        /// and a centre of (8, 0, 3.5).
        /// </summary>
        private (double TotalMass, Point3d MassMoment, Point3d Cog) AggregateMassAndCog(System.Collections.Generic.List<(double mass, Point3d cog)> massList)
        {
            double totalMass = 0;
            Point3d massMoment = new Point3d(0, 0, 0);

            foreach (var item in massList)
            {
                totalMass += item.mass;
                massMoment += item.mass * item.cog;
            }

            // Calculate Center of Gravity (Cog)
            Point3d cog = totalMass == 0 ? new Point3d(0, 0, 0) : massMoment / totalMass;

            return (totalMass, massMoment, cog);
        }

        /// <summary>
        /// Aggregates mass and moments t.m and Saves results to hydroResults with the attribute Name as prefix
        /// </summary>
        /// <param name="masslist"></param>
        /// <param name="userAttribute"></param>
        internal void AggregateAndSave(string userAttribute, System.Collections.Generic.List<(double mass, Point3d cog)> masslist)
        {
            (double TotalMass, Point3d MassMoment, Point3d Cog) = AggregateMassAndCog(masslist);

            // Masses and moments are stored to one decimal and centres to two. Later sums read
            // these already rounded values back, so they carry that rounding.
            hydroResults.Set($"{userAttribute} Mass [t]", Math.Round(TotalMass, 1));
            hydroResults.Set($"{userAttribute} MomL [tm]", Math.Round(MassMoment.X, 1));
            hydroResults.Set($"{userAttribute} MomT [tm]", Math.Round(MassMoment.Y, 1));
            hydroResults.Set($"{userAttribute} MomV [tm]", Math.Round(MassMoment.Z, 1));
            hydroResults.Set($"{userAttribute} LCG [m]", Math.Round(Cog.X, 2));
            hydroResults.Set($"{userAttribute} TCG [m]", Math.Round(Cog.Y, 2));
            hydroResults.Set($"{userAttribute} VCG [m]", Math.Round(Cog.Z, 2));
        }

        internal void calculateDisplacementMomentsCogAndFSM()
        {
           // Displacement adds six groups, reading back the rounded values saved by
           // AggregateAndSave or SetTankList, so all six groups should be saved before this runs.
           var displacementMass = hydroResults.GetDouble("CARGO Mass [t]")
                + hydroResults.GetDouble("CRANES Mass [t]")
                + hydroResults.GetDouble("COMPARTMENTS Mass [t]")
                + hydroResults.GetDouble("LIGHTSHIP Mass [t]")
                + hydroResults.GetDouble("TWEENDECK Mass [t]")
                + hydroResults.GetDouble("STORES Mass [t]");

            var displacementMomL = hydroResults.GetDouble("CARGO MomL [tm]")
                + hydroResults.GetDouble("CRANES MomL [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomL [tm]")
                + hydroResults.GetDouble("LIGHTSHIP MomL [tm]")
                + hydroResults.GetDouble("TWEENDECK MomL [tm]")
                + hydroResults.GetDouble("STORES MomL [tm]");

            var displacementMomT = hydroResults.GetDouble("CARGO MomT [tm]")
                + hydroResults.GetDouble("CRANES MomT [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomT [tm]")
                + hydroResults.GetDouble("LIGHTSHIP MomT [tm]")
                + hydroResults.GetDouble("TWEENDECK MomT [tm]")
                + hydroResults.GetDouble("STORES MomT [tm]");

            var displacementMomV = hydroResults.GetDouble("CARGO MomV [tm]")
                + hydroResults.GetDouble("CRANES MomV [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomV [tm]")
                + hydroResults.GetDouble("LIGHTSHIP MomV [tm]")
                + hydroResults.GetDouble("TWEENDECK MomV [tm]")
                + hydroResults.GetDouble("STORES MomV [tm]");

            // Only the COMPARTMENTS group carries a free surface moment, written by SetTankList,
            // so it is passed through unchanged.
            var displacementFSM = hydroResults.GetDouble("COMPARTMENTS FSM [tm]");

            // Unlike AggregateMassAndCog, these divisions have no zero check: a zero total mass
            // makes them yield NaN or an infinity under double arithmetic, and that value is then
            // stored.
            var displacementLCG = displacementMomL / displacementMass;
            var displacementTCG = displacementMomT / displacementMass;
            var displacementVCG = displacementMomV / displacementMass;


            hydroResults.Set("DISPLACEMENT Mass [t]", Math.Round(displacementMass, 1));
            hydroResults.Set("DISPLACEMENT MomL [tm]", Math.Round(displacementMomL, 1));
            hydroResults.Set("DISPLACEMENT MomT [tm]", Math.Round(displacementMomT, 1));
            hydroResults.Set("DISPLACEMENT MomV [tm]", Math.Round(displacementMomV, 1));
            hydroResults.Set("DISPLACEMENT FSM [tm]", Math.Round(displacementFSM, 1));
            hydroResults.Set("DISPLACEMENT LCG [m]", Math.Round(displacementLCG, 2));
            hydroResults.Set("DISPLACEMENT TCG [m]", Math.Round(displacementTCG, 2));
            hydroResults.Set("DISPLACEMENT VCG [m]", Math.Round(displacementVCG, 2));
            
        
        }

        internal void calculateDeadweightMomentsCogAndFSM()
        {
            // Deadweight uses the same sums as displacement without the LIGHTSHIP and STORES
            // groups, so it reads four groups instead of six.
            var deadweightMass = hydroResults.GetDouble("CARGO Mass [t]")
                + hydroResults.GetDouble("CRANES Mass [t]")
                + hydroResults.GetDouble("COMPARTMENTS Mass [t]")
                + hydroResults.GetDouble("TWEENDECK Mass [t]");

            var deadweightMomL = hydroResults.GetDouble("CARGO MomL [tm]")
                + hydroResults.GetDouble("CRANES MomL [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomL [tm]")
                + hydroResults.GetDouble("TWEENDECK MomL [tm]");

            var deadweightMomT = hydroResults.GetDouble("CARGO MomT [tm]")
                + hydroResults.GetDouble("CRANES MomT [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomT [tm]")
                + hydroResults.GetDouble("TWEENDECK MomT [tm]");

            var deadweightMomV = hydroResults.GetDouble("CARGO MomV [tm]")
                + hydroResults.GetDouble("CRANES MomV [tm]")
                + hydroResults.GetDouble("COMPARTMENTS MomV [tm]")
                + hydroResults.GetDouble("TWEENDECK MomV [tm]");

            var deadweightFSM = hydroResults.GetDouble("COMPARTMENTS FSM [tm]");

            var deadweightLCG = deadweightMomL / deadweightMass;
            var deadweightTCG = deadweightMomT / deadweightMass;
            var deadweightVCG = deadweightMomV / deadweightMass;


            hydroResults.Set("DEADWEIGHT Mass [t]", Math.Round(deadweightMass, 1));
            hydroResults.Set("DEADWEIGHT MomL [tm]", Math.Round(deadweightMomL, 1));
            hydroResults.Set("DEADWEIGHT MomT [tm]", Math.Round(deadweightMomT, 1));
            hydroResults.Set("DEADWEIGHT MomV [tm]", Math.Round(deadweightMomV, 1));
            hydroResults.Set("DEADWEIGHT FSM [tm]", Math.Round(deadweightFSM, 1));
            hydroResults.Set("DEADWEIGHT LCG [m]", Math.Round(deadweightLCG, 2));
            hydroResults.Set("DEADWEIGHT TCG [m]", Math.Round(deadweightTCG, 2));
            hydroResults.Set("DEADWEIGHT VCG [m]", Math.Round(deadweightVCG, 2));
        }

        internal void SetTankList(System.Collections.Generic.List<Tank> tanks)
        {
            // set Aggregate And Save
            this.AggregateAndSave("COMPARTMENTS", tanks.Select(t => (t.Mass, t.Cog)).ToList());
            // FSM is a plain sum over the tanks, not weighted by mass. It is saved under the key
            // that both the displacement and deadweight methods read.
            var fsmSum = tanks.Sum(t => t.Fsm);
            this.hydroResults.Set("COMPARTMENTS FSM [tm]", Math.Round(fsmSum, 1));
        }
    }
}
