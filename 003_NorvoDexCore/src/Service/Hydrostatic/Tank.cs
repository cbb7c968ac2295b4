/*
 * Holds one mass item: its id, name, mass, centre of gravity, free surface moment and fluid type,
 * all settable.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Hydrostatic
{
    public class Tank
    {
        public int Id {  get; set; }
        public  string Name { get; set; }
        public double Mass { get; set; }
        public Point3d Cog { get; set; }
        public  double Fsm { get; set; }
        public string FluidType { get; set; }
        public bool hasTankTables { get; set; }

        /// <summary>
        /// hasTankTables always starts false; getTankList sets it afterwards for table-based
        /// ballast tanks.
        /// </summary>
        public Tank(int id, string name, double mass, Point3d cog, double fsm, string fluidType)
        {
            this.Id = id;
            this.Name = name;
            this.Mass = mass;
            this.Cog = cog;
            this.Fsm = fsm;
            this.FluidType = fluidType;
            this.hasTankTables = false;
        }

    }
}
