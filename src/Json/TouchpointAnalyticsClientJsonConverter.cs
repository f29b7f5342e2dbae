/*
 * Static helpers that turn JSON text or JSON files into Newtonsoft.Json tokens, objects and lists,
 * walk dotted paths through parsed data, wrap array items under a chosen key, and test a token
 * against such wrappers. The methods share no state besides the log4net logger. Each one catches
 * its own exceptions, logs them at error level and returns null or false instead of throwing, so
 * callers must check results. ParseJTokenList is the exception: after a failure it can return a
 * partly filled list. DeepEqual compares against the first child of each list item, which for a
 * wrapper built by ParseJTokenList is its single classID property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
// ReSharper disable ImplicitlyCapturedClosure
// ReSharper disable LoopVariableIsNeverChangedInsideLoop

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class TouchpointAnalyticsClientJsonConverter
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientJsonConverter));

        /// <summary>
        /// Finds properties within all classes
        /// </summary>
        /// <param name="configData"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static JToken FindToken(string configData, string path)
        {
            JToken jToken = null;
            try
            {
                jToken = JToken.Parse(configData);

                // Empty segments are dropped, so "a..b." walks "a" then "b". A null path throws
                // here, and the catch turns that into a null result.
                var segments = path.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var segment in segments)
                {
                    // Each step re-parses the current token's text and applies one segment as its
                    // own SelectToken path, so a segment like items[0] can also index an array.
                    // For example, {"a":{"b":1}} with path "a.b" gives {"b":1} and then 1. A
                    // missing final segment yields null directly. A missing middle segment turns
                    // into an empty string, which fails to parse and ends in the catch.
                    jToken = JToken.Parse(Convert.ToString(jToken)).SelectToken(segment);
                }
            }
            catch (Exception e)
            {
                // Resetting here keeps a partly walked token from being returned after a failure.
                jToken = null;
                LOG.Error($"Unable to FindToken for path : [{path}]. \nException : {e}");
            }

            return jToken;
        }

        /// <summary>
        /// Read content of .json, parse as JArray and return
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static JArray ParseJArray(string filePath)
        {
            JArray keyValuePairs = null;
            try
            {
                // The file must hold a top-level array. A file holding an object fails to parse
                // and gives null.
                keyValuePairs = JArray.Parse(File.ReadAllText(filePath));
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to ParseJArray for path : [{filePath}]. \nException : {e}");
            }
            return keyValuePairs;
        }

        /// <summary>
        /// Read content of .json, parse as JObject and return
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static JObject ParseJObject(string filePath)
        {
            JObject keyValuePairs = null;
            try
            {
                // The file must hold a top-level object. A file holding an array fails and gives
                // null.
                keyValuePairs = JObject.Parse(File.ReadAllText(filePath));
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to ParseJObject for path : [{filePath}]. \nException : {e}");
            }
            return keyValuePairs;
        }

        /// <summary>
        /// Parse single deserialized JSON to class
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static List<JObject> ParseJObjectList(string content)
        {
            List<JObject> keyValuePair = null;
            try
            {
                // Null or empty content returns null, not an empty list.
                if (!string.IsNullOrEmpty(content))
                {
                    // Every array item is re-parsed from its text into a separate JObject. One
                    // non-object item, such as a number, throws during ToList, and the whole call
                    // then returns null.
                    keyValuePair = JArray.Parse(content).Select(item => JObject.Parse(Convert.ToString(item))).ToList();
                }
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to ParseJObjectList. \nException : {e}");
            }
            return keyValuePair;
        }

        /// <summary>
        /// JSON comparison
        /// </summary>
        /// <param name="jTokens"></param>
        /// <param name="jToken"></param>
        /// <returns></returns>
        public static bool DeepEqual(List<JToken> jTokens, JToken jToken)
        {
            try
            {
                // A null list throws here and is reported as false.
                foreach (var item in jTokens)
                {
                    // For a wrapper such as {"cpu":{...}}, First is the "cpu" property itself,
                    // name and value. So jToken must be a property with the same name and content
                    // to match.
                    if (JToken.DeepEquals(item.First, jToken))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to DeepEqual JTokens. \nException : {e}");
            }
            return false;
        }

        /// <summary>
        /// Parse JSON as JToken
        /// </summary>
        /// <param name="classID">Token add</param>
        /// <param name="data">Data to be parses</param>
        /// <param name="removeProperty"></param>
        /// <returns></returns>
        public static List<JToken> ParseJTokenList(string classID, string data, params string[] removeProperty)
        {
            List<JToken> jTokenList = null;
            try
            {
                if (!string.IsNullOrEmpty(data))
                {
                    var jsonArray = JArray.Parse(data);
                    // An empty array leaves the result null rather than an empty list.
                    if (jsonArray?.Count > 0)
                    {
                        var items = jsonArray.Children().ToList();
                        if (items?.Count > 0)
                        {
                            jTokenList = new List<JToken>();
                            // The explicit cast throws for an item that isn't an object. By then
                            // the list already exists, so the items wrapped before it are still
                            // returned.
                            foreach (JObject jObject in items)
                            {
                                // An explicitly passed null array is treated as no names. Removing
                                // a name the object lacks changes nothing.
                                foreach (var item in removeProperty ?? Enumerable.Empty<string>())
                                {
                                    // remove duplicate or blacklist properties
                                    jObject.Remove(item);
                                }
                                // For example, classID "cpu", item {"n":"x","id":1} and
                                // removeProperty "id" give {"cpu":{"n":"x"}}.
                                var jAssignClass = new JObject();
                                jAssignClass.Add(classID, jObject);
                                jTokenList.Add(jAssignClass);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to Parse List of JToken.\nException : {e}");
            }
            return jTokenList;
        }
    }
}
