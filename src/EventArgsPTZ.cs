using System;

namespace ImageProcessing
{
    /// <summary>
    /// Carries a pan-tilt-zoom camera command. This library only ever sends 0, when tracking is
    /// lost.
    /// </summary>
    public class EventArgsPTZ : EventArgs
    {
        private int commond = 0;
        public int Commond { get { return commond; } private set { commond = value; } }
        public EventArgsPTZ(int cmd)
        {
            this.Commond = cmd;
        }
    }
}
