namespace ConstellationColonies
{
    // How efficiently one structure ran, and the one reason it says why.
    public class StructureState
    {
        public double Efficiency;
        /// <summary>
        /// Reads "Starting" until something sets a reason.
        /// </summary>
        public string Note = "Starting";
    }
}
