/*
 * Plain holder for one step's number, description and status text.
 */
using System;

namespace QuasaRo.Vidispine.Common.Data
{
  public class CurrentStep
    {
        public String Description{ get; set; }
        public Int32 Number { get; set; }
        public String Status { get; set; }
    }
}
