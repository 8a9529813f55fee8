namespace Engine.Win.ipc
{
    public static class PID
    {
        /// <summary>
        /// The secret the engine's services and their clients share; tokens are hashed from it.
        /// </summary>
        public const string SS_GUID = "c6d2fbb7_9d07_43ed_b1d3_e1f8e0cce9d3";
    }
}
