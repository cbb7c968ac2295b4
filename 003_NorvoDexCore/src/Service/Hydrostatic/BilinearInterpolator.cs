using System.Linq;

namespace NorvoDex.Core.Service.Hydrostatic
{
    /// <summary>
    /// Class for interpolating values in multi-dimensional tables.
    /// </summary>
    public class BilinearInterpolator
    {
        /// <summary>
        /// Calculates a X value based on a Y value and a Z value in a 2D table
        /// </summary>
        /// <param name="array">The 2D array (list) to interpolate in.
        /// The first dimension is the X axis, the second dimension is the Z axis.</param>
        /// <param name="yList">The Y values corresponding to the X axis of the array.</param>
        /// <param name="yIndex">The index for the Y value to find the specific array to interpolate in.</param>
        /// <param name="value">The value to interpolate.</param>
        /// <returns>The column index on the interpolated array.</returns>
        public double calculateXIndex(double[][] array, double[] yList, double yIndex, double value)
        {
            // At either end row the row itself is searched; yIndex must then be a whole number,
            // since it is truncated to pick the row.
            if (yIndex == 0 || yIndex == array.Length - 1)
            {
                return GetIndex(array[(int)yIndex], value);
            }

            // yIndex is a fractional row position (as GetIndex returns it), so its fractional part
            // is the share between the two rows.
            int leftListIndex = (int)yIndex;
            int rightListIndex = leftListIndex + 1;

            // Example: yIndex 1.25 gives rows 1 and 2 and frac 0.25, so each cell is
            // row1 + 0.25 * (row2 - row1).
            double frac = yIndex - leftListIndex;

            // Zip stops at the shorter row, so both rows should have the same length or the tail
            // of the longer one is dropped.
            var interpolatedList =  array[leftListIndex]
                .Zip(array[rightListIndex], (x, y) => x + frac * (y - x))
                .ToArray();
            // The blended row must be ascending for the binary search in GetIndex.
            return GetIndex(interpolatedList, value);
        }

        /// <summary>
        /// Main interpolation function.
        /// </summary>
        /// <param name="table">A double[x][y] type table to interpolate from.</param>
        /// <param name="x">Index in the first dimension.</param>
        /// <param name="y">Index in the second dimension.</param>
        /// <returns>The interpolated value.</returns>
        public double Interpolate2d(double[][] table, double x, double y)
        {
            int xLength = table.Length;
            int yLength = table[0].Length;

            // Indices are clamped to the table edges, so positions outside the table reuse the
            // edge cells but keep their fraction, which can push the result past the edge values.
            int xLeft = (int)x; // using truncate to get left and trust that it's always positive
            int xRight = xLeft + 1;
            int yLeft = (int)y;
            int yRight = yLeft + 1;

            if (xLeft < 0) { xLeft = 0; }
            if (yLeft < 0) { yLeft = 0; }
            if (xRight >= xLength) { xRight = xLength - 1; }
            if (yRight >= yLength) { yRight = yLength - 1; }

            var z1 = table[xLeft][yLeft];
            var z2 = table[xLeft][yRight];
            var z3 = table[xRight][yLeft];
            var z4 = table[xRight][yRight];

            // At the last cell xRight equals xLeft, so xFrac only weights one value and the result
            // is that edge value.
            double xFrac = x - xLeft;
            double yFrac = y - yLeft;

            // The blend runs along x first, then along y; the order does not change the result for
            // bilinear interpolation.
            var xInterpolationResult1 = z1 * (1 - xFrac) + z3 * xFrac;
            var xInterpolationResult2 = z2 * (1 - xFrac) + z4 * xFrac;
            var yInterpolationResult = xInterpolationResult1 * (1 - yFrac) + xInterpolationResult2 * yFrac;

            return yInterpolationResult;
        }

        public double Interpolate3d(double[][][] table, double x, double y, double z) // table, interpolationX, interpolationY, interpolationZ
        {
            int xLength = table.Length;
            int yLength = table[0].Length;
            int zLength = table[0][0].Length;

            // Same edge clamping as Interpolate2d, applied to all three axes.
            int xLeft = (int)x; // using truncate to get left and trust that it's always positive
            int xRight = xLeft + 1;
            int yLeft = (int)y;
            int yRight = yLeft + 1;
            int zLeft = (int)z;
            int zRight = zLeft + 1;

            if (xLeft < 0) { xLeft = 0; }
            if (yLeft < 0) { yLeft = 0; }
            if (zLeft < 0) { zLeft = 0; }
            if (xRight >= xLength) { xRight = xLength - 1; }
            if (yRight >= yLength) { yRight = yLength - 1; }
            if (zRight >= zLength) { zRight = zLength - 1; }

            var z1 = table[xLeft][yLeft][zLeft];
            var z2 = table[xLeft][yLeft][zRight];
            var z3 = table[xLeft][yRight][zLeft];
            var z4 = table[xLeft][yRight][zRight];
            var z5 = table[xRight][yLeft][zLeft];
            var z6 = table[xRight][yLeft][zRight];
            var z7 = table[xRight][yRight][zLeft];
            var z8 = table[xRight][yRight][zRight];

            double xFrac = x - xLeft;
            double yFrac = y - yLeft;
            double zFrac = z - zLeft;

            // Four blends along x, then two along y, then one along z give the trilinear value.
            var xInterpolationResult1 = z1 * (1 - xFrac) + z5 * xFrac;
            var xInterpolationResult2 = z2 * (1 - xFrac) + z6 * xFrac;
            var xInterpolationResult3 = z3 * (1 - xFrac) + z7 * xFrac;
            var xInterpolationResult4 = z4 * (1 - xFrac) + z8 * xFrac;

            var yInterpolationResult1 = xInterpolationResult1 * (1 - yFrac) + xInterpolationResult3 * yFrac;
            var yInterpolationResult2 = xInterpolationResult2 * (1 - yFrac) + xInterpolationResult4 * yFrac;

            var zInterpolationResult = yInterpolationResult1 * (1 - zFrac) + yInterpolationResult2 * zFrac;

            return zInterpolationResult;
        }

        /// <summary>
        /// Interpolates a value within a 1D list.
        /// </summary>
        /// <param name="list">The list to interpolate from.</param>
        /// <param name="x">The sample within the list.</param>
        /// <returns>The interpolated value.</returns>
        public double Interpolate1d(double[] list, double x)
        {
            int length = list.Length;

            // Example: list {10,20,30}, x 1.5 gives 20 + 0.5 * 10 = 25; x 2 or more returns 30
            // because right is clamped to the last item.
            int left = (int)x;
            int right = left + 1;

            if (left < 0) { left = 0; }
            if (right >= length) { right = length - 1; }

            double frac = x - left;

            var itemLeft = list[left];
            var itemRight = list[right];

            return itemLeft + frac * (itemRight - itemLeft);
        }

        /// <summary>
        /// Retrieves the index of a value within a list.
        /// </summary>
        /// <param name="array">Array to search in.</param>
        /// <param name="value">Value to search for.</param>
        /// <returns>Index based on interpolation.</returns>
        public double GetIndex(double[] array, double value)
        {
            // The array must be sorted ascending and non-empty; values outside its range are
            // clamped, so the result stays between 0 and Length - 1.
            value = Clamp(value, array[0], array[array.Length - 1]);

            int index = System.Array.BinarySearch(array, value);
            if (index >= 0)
            {
                return index;
            }

            // When an exact value isn't found, BinarySearch returns bitwise complement of the index of the next larger element
            index = ~index;

            // After clamping and a failed exact match, index is at least 1 and below Length, so
            // index - 1 and index are both valid.
            if (array[index] == array[index - 1])
            {
                // Equal neighbours would give a zero divisor in the fraction below.
                return index; // Adjacent values are equal
            }

            // Linear interpolation between two adjacent values
            double fraction = (value - array[index - 1]) / (array[index] - array[index - 1]);
            // Example: array {0,10,20}, value 15 gives index 2, fraction 0.5, result 1.5.
            return (index - 1) + fraction;
        }

        /// <summary>
        /// Limits a value within a specified range
        /// </summary>
        /// <param name="value">The value to clamp</param>
        /// <param name="min">The minimum allowed value (inclusive)</param>
        /// <param name="max">The maximum allowed value (inclusive)</param>
        /// <returns>The value clamped between min and max</returns>
        private static double Clamp(double value, double min, double max)
        {
            // If min is above max (descending array), min is checked first and wins.
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

    }
}
