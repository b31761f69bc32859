namespace XRServer
{


        public enum NetworkedActionType
        {
            /// <summary>
            /// None = 0 is the default, with no action type.
            /// </summary>
            None = 0,

            /// <summary>
            /// #1
            /// </summary>
            Visualization = 1,

            /// <summary>
            /// #2
            /// </summary>
            Layout = 2,

            /// <summary>
            /// #3
            /// </summary>
            Snapshot = 3,

            /// <summary>
            /// #4
            /// </summary>
            Animation = 4,

        /// <summary>
        /// #5
        /// </summary>
        Measurement = 5,

        /// <summary>
        /// #6
        /// </summary>
        HideShow = 6,

        /// <summary>
        /// #7
        /// </summary>
        Manipulation = 7,

        /// <summary>
        /// #8
        /// </summary>
        SwapMaterial = 8,

        /// <summary>
        /// #9
        /// </summary>
        Waypoints = 9,

        /// <summary>
        /// #10
        /// </summary>
        SwapComponent = 10,
        
        /// <summary>
        /// #11
        /// </summary>
        ProductStructure = 11,


        /// <summary>
        /// Undo is set apart at 50, so the values from 12 to 49 are left free.
        /// </summary>
        Undo = 50

        }
    }
