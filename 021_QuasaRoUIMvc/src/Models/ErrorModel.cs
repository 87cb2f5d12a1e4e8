/*
 * Serializable bag of error fields (title, message, description, debug data, a status code and
 * extra information), with no logic.
 */
using System;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class ErrorModel
{
    public ErrorModel()
    {
    }

    public string Title { get; set; }

    public string Message { get; set; }

    public string DebugData { get; set; }

    public string Description { get; set; }

    public int StatusCode { get; set; }

    public string MoreInformation { get; set; }
}
