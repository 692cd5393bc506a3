namespace ProjectB
{
    /// <summary>
    /// A screen or overlay run by the ScenarioManager.
    /// </summary>
    public abstract class Scenario
    {
        /// <summary>
        /// New scenarios start paused and hidden, so they neither update nor draw until switched
        /// on. The controller starts active.
        /// </summary>
        protected Scenario()
        {
            Paused = true;
            Hidden = true;
            ControllerActive = true;
        }

        /// <summary>A paused scenario is not updated, but is still drawn unless Hidden.</summary>
        public bool Paused { get; set; }

        /// <summary>A hidden scenario is not drawn.</summary>
        public bool Hidden { get; set; }

        /// <summary>The controller answers this scenario's queries during its Update.</summary>
        public bool ControllerActive { get; set; }

        public abstract void Update(RunTime runTime);

        public abstract void Draw(Renderer renderer, RunTime runTime);

        public abstract void SwitchModeStart(RunTime runTime);

        public abstract void SwitchModeEnd(RunTime runTime);
    }
}
