namespace RevitParametricFacade.Core
{
    /// <summary>Moulding profiles, in the order of CorniceModel.Names.</summary>
    public enum CorniceProfile
    {
        ClassicalCrown,
        DentilCornice,
        ModillionCornice,
        CymaRecta,
        CymaReversa,
        Cavetto,
        Ovolo,
        Torus,
        EgyptianGorge,
        GothicDrip,
        ArtDecoSteps,
        MuqarnasTiers,
        ModernBand,
        ShadowGap,
        StringCourse,
        BeadAndFillet,
        TorusPlinth,
        ChamferPlinth,
        StepPlinth,
        ParametricWave
    }

    /// <summary>Where on the wall, in the order of the dialog's placement list.</summary>
    public enum CornicePlacement { TopOfWall, AtHeight, Base }

    /// <summary>Which face of the wall, in the order of the dialog's side list.</summary>
    public enum CorniceSide { Exterior, Interior, Both }
}
