/*
 * Holds a task's name, description and category, either set directly or copied from a NetSqlAzMan
 * item whose "Category" attribute picks the category.
 */
using System;
using NetSqlAzMan.Interfaces;
using NetSqlAzMan;

namespace RalmeNex.Providers
{
    public class Task
    {
        public Task() { }
        public Task(IAzManItem item)
        {
            this.Name = item.Name;
            this.Description = item.Description;
            // Hidden stays the category when the attribute is absent or its value does not parse
            // as a TaskCategories name or number; for example, an unknown word leaves Hidden.
            this.Category = TaskCategories.Hidden;
            if (item.Attributes.ContainsKey(CategoryAttrName))
            {
                TaskCategories cat;
                if (Enum.TryParse<TaskCategories>(item.Attributes[CategoryAttrName].Value, out cat))
                    this.Category = cat;
            }
        }

        public const string CategoryAttrName = "Category";
        public string Name { get; set; }
        public string Description { get; set; }
        public TaskCategories Category { get; set; }
    }
}
