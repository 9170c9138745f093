namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Picks the class fixture body for a ground effect's skill; null when the skill draws only
    /// the generic decal.
    /// </summary>
    public static class FixtureBodyFactory
    {
        public static FixtureBodyBase TryCreate(FixtureBodyContext context)
        {
            switch (context.SkillId)
            {
                case BarrierDomeBody.SkillId:
                    return new BarrierDomeBody(context);
                case WindwallVeilBody.SkillId:
                    return new WindwallVeilBody(context);
                case NullGroundSkillId:
                    return new NullGroundBody(context);
                case GravityWellBody.SkillId:
                    return new GravityWellBody(context);
                default:
                    return null;
            }
        }

        private const string NullGroundSkillId = "nullGround";
    }
}
