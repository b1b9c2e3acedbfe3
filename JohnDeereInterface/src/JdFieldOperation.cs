/*
 * Models a field operation with its crop, season, dates and applied product, and builds display
 * text from them. The nested product, rate and component classes describe the product mix and its
 * rates.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JohnDeereInterface
{
    public class JdFieldOperation : JdItem
    {

        public string fieldOperationType { get; set; }
        public string cropSeason { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public string cropName { get; set; }
        public JdProduct product { get; set; }
        public List<Component> carrier { get; set; }
        public List<Component> components { get; set; }
        public string descriptionForSearch
        {
            get
            {
                // An empty product name or crop name drops that part together with its " :"
                // separator. With product "P", crop "Corn" and type "seeding", this gives "P :Corn
                // :seeding " followed by startDateString. The description property is the same
                // text without the date.
                return (string.IsNullOrEmpty(product?.name)?"":product.name +" :") +
                       (string.IsNullOrEmpty(cropName)?"":cropName+" :")+
                        fieldOperationType +" "+
                        this.startDateString;
            }
        }
        public string description
        {
            get
            {
                return (string.IsNullOrEmpty(product?.name) ? "" : product.name + " :") +
                       (string.IsNullOrEmpty(cropName) ? "" : cropName + " :") +
                       fieldOperationType;
            }
        }
        public string startDateString
        {
            get
            {
                // Both the month-day pattern and the year are formatted with the current culture,
                // so the text varies by locale.
                return this.startDate.ToString("M") + ", " + this.startDate.ToString("yyyy");
            }
        }


        public class JdProduct : JdDataType
        {
            public string name { get; set; }
            public bool tankMix { get; set; }
            public Rate rate { get; set; }
            public Component carrier { get; set; }
            public List<Component> components { get; set; }

            public string GetComponentsName()
            {
                // A null list gives an empty string. Otherwise the component names are joined with
                // commas and no spaces.
                if( components==null ) { return string.Empty; }

                return string.Join(",",components?.Select(c=>c.name).ToList());
            }
        }

        public class Rate : JdDataType
        {
            public string name { get; set; }
            public double value { get; set; }
            public string unitId { get; set; }
        }

        public class Component : JdDataType
        {
            public string name { get; set; }
            public Rate rate { get; set; }
        }
    }
}
