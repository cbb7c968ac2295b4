/*
 * Merges Rhino bounding boxes into one, skipping invalid boxes so they never enlarge the result.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Utils;

public class BboxUtils
{
    public static BoundingBox UnionBoxes(IEnumerable<BoundingBox> boxes)
    {
        var result = BoundingBox.Empty;

        foreach (var box in boxes)
        {
            if (!box.IsValid) continue;
            // The first valid box seeds the result instead of being unioned with Empty; if no box
            // is valid, Empty comes back.
            result = result.IsValid
                ? BoundingBox.Union(result, box)
                : box;
        }
        return result;
    }

    public static BoundingBox MergeBoxes(BoundingBox a, BoundingBox b)
    {
        if (!b.IsValid) return a;
        return !a.IsValid ? b : BoundingBox.Union(a, b);
    }
}
