/*
 * Checks and clamps values before they are sent as JSON, with camel-case property names. For
 * example, Speed(1.5f) gives 1, and Speed(-0.2f) gives null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace GarroTia.ServerList.Torch
{
    public static class Wire
    {
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Gives null for NaN, infinity or negative input, so only values from 0 to 1 get through.
        /// </summary>
        public static float? Speed(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? null : Math.Min(value, 1f);
        }

    }

}
