namespace ProjectB
{
    /// <summary>
    /// Debug scene slot; the ScenarioManager keeps it paused and hidden.
    /// </summary>
    public class DebugOverlay : Scenario
    {
        /// <summary>
        /// All four hooks are empty, so this slot does nothing even if unpaused or shown.
        /// </summary>
        public override void Update(RunTime runTime)
        {
        }

        public override void Draw(Renderer renderer, RunTime runTime)
        {
        }

        public override void SwitchModeStart(RunTime runTime)
        {
        }

        public override void SwitchModeEnd(RunTime runTime)
        {
        }
    }
}
