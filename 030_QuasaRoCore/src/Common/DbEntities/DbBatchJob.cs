/*
 * Persists one batch job: its type and configuration as text, a status message, a progress value,
 * a status, and start and last-update times. The Id is generated by the database on insert, so new
 * rows leave it unset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbBatchJob
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string Type { get; set; }
        public string Configuration { get; set; }
        public string Message { get; set; }
        public int Progress { get; set; }
        public BatchJobStatus Status { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? LastUpdated { get; set; }

        public DbBatchJob()
        {
        }
    }
}
