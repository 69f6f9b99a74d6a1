/*
 * Holds a free-text note attached to a training record by its ID.
 */
using System;

namespace GARVATRO.Database
{
    public class TrainingNotice
    {
        private int fid;
        private int fpid; 
        private String notice;

        /// <summary>
        /// The -1 IDs mark a note that is not stored or linked yet, and the text starts empty
        /// rather than null.
        /// </summary>
        public TrainingNotice()
        {
            fid = -1;
            fpid = -1;
            notice = "";
        }

        public int ID
        {
            get { return fid; }
            set { fid = value; }
        }

        public int TrainingID
        {
            get { return fpid; }
            set { fpid = value; }
        }

        public String Note
        {
            get { return notice; }
            set { notice = value; }
        }
    }
}
