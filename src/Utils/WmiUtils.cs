/*
 * Reads one WMI property and converts it to the requested type. The value comes either from the
 * first instance of a management class or from the first result of a WQL query in a given scope.
 * Failures inside the lookups reach the caller as an ArgumentException.
 */
using System;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class WmiUtils
    {
        public static T GetSingleWmiValue<T>(string managementClassPath, string property)
        {
            using (ManagementClass managementClass = new ManagementClass(managementClassPath))
            {
                try
                {
                    using (ManagementObjectCollection collection = managementClass.GetInstances())
                    {
                        if (collection.Count != 0)
                        {
                            // Only the first instance is read, because the return inside the loop
                            // ends it.
                            foreach (ManagementObject instance in collection)
                            {
                                try
                                {
                                    // Convert.ChangeType throws for a null property value when T
                                    // is a value type, and returns null when T is a reference
                                    // type.
                                    return (T)Convert.ChangeType(instance[property], typeof(T));
                                }
                                catch (Exception)
                                {
                                    // The outer catch swallows this exception. Callers therefore
                                    // get the path-not-found message below, just as they do for an
                                    // empty collection.
                                    throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!",
                                        property, managementClassPath));
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

        public static T GetQueryWmiValue<T>(string managementClassPath, string sQuery, string property)
        {
            ManagementScope scope = new ManagementScope(managementClassPath);
            // Connect runs outside the try, so a failure to reach the scope propagates with its
            // own exception type rather than as an ArgumentException.
            scope.Connect();

            ObjectQuery query = new ObjectQuery(sQuery);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            try
            {
                return GetManagementObject<T>(searcher.Get(), property);
            }
            catch (Exception)
            {
            }

            throw new ArgumentException(string.Format($"Management path '{managementClassPath}' not found or not have instances!",
                managementClassPath));
        }

        private static T GetManagementObject<T>(ManagementObjectCollection managementCollection, string property)
        {
            try
            {
                // The same first-item rule applies here: conversion failures and an empty
                // collection both end in the ArgumentException below.
                if (managementCollection.Count > 0)
                {
                    foreach (ManagementObject managementObject in managementCollection)
                    {
                        return (T)Convert.ChangeType(managementObject[property], typeof(T));
                    }
                }
            }
            catch (Exception)
            {
            }

            throw new ArgumentException(string.Format($"Property '{property}' not found in path!", property));
        }
    }
}
