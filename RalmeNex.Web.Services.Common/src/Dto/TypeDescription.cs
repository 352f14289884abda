/*
 * Plain data holder pairing a name and type with a description.
 */
namespace RalmeNex.Web.Services.Common.Dto
{
   using System;

   public class TypeDescription
   {
      public string Name { get; set; }
      public string Type { get; set; }
      public string Description { get; set; }
   }
}
