/*
 * A job pairing an ID with its description and parameter string. Status is kept as a number and
 * exposed as text, while the error message and execution date stay writable.
 */
using System;
using System.Runtime.Serialization;

namespace PriroRia.Data
{
    public class Job : IJob
    {
        private Guid _id;
        public bool IsLocal { get; }  = false;

        public Job(Guid id, IJobDescription desc, string parameters, bool isLocal = false)
        {
            _id = id;
            IsLocal = isLocal;
            Description = desc;
            Parameters = parameters;
        }

        public IJobDescription Description { get; }

        [DataMember]
        public Guid ID => _id;

        /// <summary>
        /// Decimal text of StatusID: 3 gives "3".
        /// </summary>
        [DataMember]
        public string Status => StatusID.ToString();

        [DataMember]
        public string ErrorMessage { get; set; }

        public int StatusID { get; set; }
        public string Parameters { get; }

        [DataMember]
        public DateTime ExecutionDate { get; set; }

    }
}
