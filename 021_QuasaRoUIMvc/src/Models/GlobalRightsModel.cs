/*
 * Serializable model with no members beyond an empty public constructor.
 */
using System;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class GlobalRightsModel
{
    public GlobalRightsModel()
    {
    }
}
