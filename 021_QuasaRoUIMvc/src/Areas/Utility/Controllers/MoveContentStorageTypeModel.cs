/*
 * Enums and interfaces for the storage type utility views: a view state, index positions, and the
 * model contracts for listing storage types and for moving content from one storage type id to
 * another.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Lib.ComponentModel;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public enum DuplicateContentViewState
    {
        None,
        Confirm,
        StartJob,
        JobIsRunning,
        Form
    }

    public interface IMoveContentStorageTypeModel : IStorageTypeModel
    {
        int FromStorageTypeId { get; set; }
        int ToStorageTypeId { get; set; }
    }

    public interface IStorageTypeModel
    {
        IList<MediaStorageTypeViewModel> RegisteredStorageTypes { get; set; }
        IList<int> PopulateStorageCountForId { get; set; }
    }

    public enum IndexTypes
    {
        Next,
        Active,
        Previous
    }
}
