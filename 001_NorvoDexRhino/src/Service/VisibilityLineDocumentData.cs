using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Serilog;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Document data gathered for visibility-line calculations.
    /// </summary>
    internal sealed class VisibilityLineDocumentData
    {
        /// <summary>
        /// Initializes a new instance of the VisibilityLineDocumentData class.
        /// </summary>
        public VisibilityLineDocumentData(
            IReadOnlyList<BoundingBox> onboardCargoBounds,
            double shipLppMetres,
            double draftApMetres,
            double draftFpMetres,
            Point3d eyePoint,
            Point3d aftDraftPoint,
            Point3d forwardDraftPoint)
        {
            // Values are stored as given, with no check that the bounds list is non-null or that
            // the drafts and length are positive.
            OnboardCargoBounds = onboardCargoBounds;
            // Length and both drafts are kept in metres, while the three points stay in document
            // model units.
            ShipLppMetres = shipLppMetres;
            DraftApMetres = draftApMetres;
            DraftFpMetres = draftFpMetres;
            // The eye point and the two draft points are what the view line is drawn from and
            // over, so they must share one coordinate frame with the cargo bounds.
            EyePoint = eyePoint;
            AftDraftPoint = aftDraftPoint;
            ForwardDraftPoint = forwardDraftPoint;
        }

        /// <summary>
        /// Gets the value computed for OnboardCargoBounds.
        /// </summary>
        public IReadOnlyList<BoundingBox> OnboardCargoBounds { get; }

        /// <summary>
        /// Gets the value computed for ShipLppMetres.
        /// </summary>
        public double ShipLppMetres { get; }

        /// <summary>
        /// Gets the value computed for DraftApMetres.
        /// </summary>
        public double DraftApMetres { get; }

        /// <summary>
        /// Gets the value computed for DraftFpMetres.
        /// </summary>
        public double DraftFpMetres { get; }

        /// <summary>
        /// Gets the value computed for EyePoint.
        /// </summary>
        public Point3d EyePoint { get; }

        /// <summary>
        /// Gets the value computed for AftDraftPoint.
        /// </summary>
        public Point3d AftDraftPoint { get; }

        /// <summary>
        /// Gets the value computed for ForwardDraftPoint.
        /// </summary>
        public Point3d ForwardDraftPoint { get; }
    }
}
