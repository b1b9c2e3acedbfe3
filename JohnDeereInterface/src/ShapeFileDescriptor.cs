/*
 * Plain data classes describing a shape file and its metadata. ShapeFile holds a name, a type and
 * raw bytes. ShapeFileDescriptor carries organization, client, farm, field and operation details,
 * a Product with its Rate and Components, and the DataAttributes. These Product, Rate and
 * Component classes are distinct from the ones nested in JdFieldOperation.
 */
using System;
using System.IO.Compression;
using System.Web;
using Newtonsoft.Json;
using JohnDeereInterface;

namespace JohnDeereInterface
{
    public class ShapeFile
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public byte[] Data { get; set; }
    }

    public class ShapeFileDescriptor
    {
        public string Version { get; set; }
        public int OrgId { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string FarmId { get; set; }
        public string FarmName { get; set; }
        public string FieldId { get; set; }
        public string FieldName { get; set; }
        public string Operation { get; set; }
        public string CropSeason { get; set; }
        public Product Product { get; set; }
        public string FieldOperationId { get; set; }
        public string FieldOperationStartDate { get; set; }
        public string FileCreatedTimeStamp { get; set; }
        public DataAttribute[] DataAttributes { get; set; }
    }

    public class Product
    {
        public string ProductName { get; set; }
        public string BrandName { get; set; }
        public bool TankMix { get; set; }
        public Rate Rate { get; set; }
        public Component[] Components { get; set; }
    }

    public class Rate
    {
        public float Value { get; set; }
        public string Unit { get; set; }
    }

    public class Component
    {
        /// <summary>
        /// Rate is left out of serialized JSON when null. Carrier is a bool and can never be null,
        /// so it is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool Carrier { get; set; }
        public string Name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Rate Rate { get; set; }
    }

    public class DataAttribute
    {
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Description { get; set; }
    }
}
