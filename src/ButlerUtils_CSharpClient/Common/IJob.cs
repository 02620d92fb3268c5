/*
 * A job fetched from the job service; only its status, execution date and error message can be
 * written.
 */
using System;

namespace PriroRia.Data
{
    public interface IJob
    {
        Guid ID { get; }

        IJobDescription Description { get; }

        string Parameters { get; }

        bool IsLocal { get; }

        int StatusID { get; set; }

        DateTime ExecutionDate { get; set; }

        string ErrorMessage { get; set; }
    }
}
