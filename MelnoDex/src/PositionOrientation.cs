namespace MelnoDex
{
    /// <summary>
    /// Defines an absolut orientation and position of the device.
    /// </summary>
    public struct PositionOrientation
    {
        /// <summary>
        /// Saves the X axis value in mm.
        /// </summary>
        public float X;
        
        /// <summary>
        /// Saves the Y axis value in mm.
        /// </summary>
        public float Y;
        
        /// <summary>
        /// Saves the Z axis value in mm.
        /// </summary>
        public float Z;

        /// <summary>
        /// Saves the Alpha axis value in ° (degrees).
        /// </summary>
        public float Alpha;
        
        /// <summary>
        /// Saves the Beta axis value in ° (degrees).
        /// </summary>
        public float Beta;
        
        /// <summary>
        /// Saves the Gamma axis value in ° (degrees).
        /// </summary>
        public float Gamma;
        
        /// <summary>
        /// Initializes a new PositionOrientation structure.
        /// </summary>
        /// <param name="x">Sets the value of the X axis in mm.</param>
        /// <param name="y">Sets the value of the Y axis in mm.</param>
        /// <param name="z">Sets the value of the Z axis in mm.</param>
        /// <param name="alpha">Sets the value of the Alpha axis in ° (degrees).</param>
        /// <param name="beta">Sets the value of the Beta axis in ° (degrees).</param>
        /// <param name="gamma">Sets the value of the Gamma axis in ° (degrees).</param>
        public PositionOrientation(float x, float y, float z, float alpha, float beta, float gamma)
        {
            // A struct constructor must assign every field before it returns.
            X = x;
            Y = y;
            Z = z;
            Alpha = alpha;
            Beta = beta;
            Gamma = gamma;
        }
        
        /// <summary>
        /// Returns value indicating whether two sets of PositionOrientation are equal.
        /// </summary>
        /// <param name="c1">PositionOrientation to compare</param>
        /// <param name="c2">PositionOrientation to compare</param>
        /// <returns>true if the six values are the same, otherwise false</returns>
        public static bool operator == (PositionOrientation c1, PositionOrientation c2)
        {
            // Equality delegates to Equals, which boxes c2 on each comparison.
            return c1.Equals(c2);
        }
        
        /// <summary>
        /// Returns value indicating whether two sets of PositionOrientation are not equal.
        /// </summary>
        /// <param name="c1">PositionOrientation to compare.</param>
        /// <param name="c2">PositionOrientation to compare.</param>
        /// <returns>True if the six values are not equal, otherwise false.</returns>
        public static bool operator !=(PositionOrientation c1, PositionOrientation c2)
        {
            // This is always the exact negation of ==.
            return !c1.Equals(c2);
        }

        /// <summary>
        /// We have overwritten the Equals method so we need to overwrite this too
        /// </summary>
        public override int GetHashCode()
        {
            // Hashing is left to ValueType. Any change to Equals must keep equal values producing
            // equal hashes.
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns value indicating whether structure is equal to another.
        /// </summary>
        /// <param name="obj">Object to compare with</param>
        /// <returns>true if two structures are the same, otherwise false</returns>
        public override bool Equals(object obj)
        {
            // Null or any other type compares as not equal. Only a boxed PositionOrientation gets
            // past this line.
            if (obj == null || this.GetType() != obj.GetType()) return false;

            PositionOrientation pos = (PositionOrientation)obj;

            // Floats are compared exactly with no tolerance. 0 and -0 count as equal, and a value
            // with a NaN axis is not equal even to itself.
            return (pos.X == this.X) && (pos.Y == this.Y) && (pos.Z == this.Z) && (pos.Alpha == this.Alpha) && (pos.Beta == this.Beta) && (pos.Gamma == this.Gamma);
        }
    }
}
