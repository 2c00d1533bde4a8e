/*
 * Reads an XML request file and answers each top-level child of its root element, in document
 * order, through one shared AttpsrManWrapper, writing every result to standard output. A TrayData
 * element yields an exported hydraulics record stamped with the request's ID, a TrayGeometry
 * element yields one comma-separated line of geometry values, and an UpdateTrayGeometry element
 * sends all its nested trays in one engine call and writes one line per result. Elements with any
 * other name are skipped. All numbers are read and written with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using AspenTech.ColumnAnalysis.UserInterfaces.CADataType;
using AttpsrMan;

namespace SMLib
{
    /// <summary>
    /// Runs the requests of one XML request file, in order, through one AttpsrManWrapper and
    /// writes each result to standard output.
    /// </summary>
    public class SMLib
    {
        public SMLib(string requestFile)
        {
            AttpsrManWrapper wrapper = new AttpsrManWrapper();
            XmlDocument doc = new XmlDocument();
            doc.Load(requestFile);

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.Name == "TrayData")
                {
                    // The integer and real parameter lists go to the engine as parsed arrays; the
                    // ID is not passed in and is only set on the result afterwards.
                    TrayReturnData trayReturnData = wrapper.GetTrayHydroProfileAndCurvesData(
                        ParseList(node["IntTrayPrm"], int.Parse), ParseList(node["RealTrayPrm"], ParseDouble));
                    // A null result means the engine call failed, and nothing is written.
                    if (trayReturnData != null)
                    {
                        trayReturnData.TrayID = int.Parse(node["ID"].InnerText);
                        Console.WriteLine(trayReturnData.Export());
                    }
                }
                else if (node.Name == "TrayGeometry")
                {
                    TrayGeometryInputData data = ReadGeometry(node);
                    CABalancedData resultData = new CABalancedData();
                    // The result object is created before the call and written out after it, so
                    // the call is what fills its 25 values.
                    wrapper.GetTrayGeometry(data.IntInput, data.RealInput, data.ArrayInt, resultData);
                    WriteGeometry(resultData);
                }
                else if (node.Name == "UpdateTrayGeometry")
                {
                    List<TrayGeometryInputData> inputDataAll = new List<TrayGeometryInputData>();
                    // SelectNodes with a bare name picks only direct TrayGeometry children, and
                    // the count passed below is always the length of this list.
                    foreach (XmlNode trayNode in node.SelectNodes("TrayGeometry"))
                    {
                        inputDataAll.Add(ReadGeometry(trayNode));
                    }
                    foreach (GeometryResultsData resultData in wrapper.UpdateTrayGeometry(inputDataAll.Count, inputDataAll))
                    {
                        WriteGeometry(resultData);
                    }
                }
            }
        }

        private static TrayGeometryInputData ReadGeometry(XmlNode node)
        {
            TrayGeometryInputData data = new TrayGeometryInputData();
            data.IntInput = ParseList(node["IntInput"], int.Parse);
            data.RealInput = ParseList(node["RealInput"], ParseDouble);
            data.ArrayInt = ParseList(node["ArrayInt"], int.Parse);
            return data;
        }

        // Reads a comma-separated list, the form SaveXML writes. An empty element gives an empty
        // array.
        private static T[] ParseList<T>(XmlNode node, Func<string, T> parse)
        {
            // Empty entries are dropped, so "1,,2" gives [1, 2]. Every expected child element must
            // be present, since a missing one makes node null before InnerText is read.
            return node.InnerText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(parse).ToArray();
        }

        private static double ParseDouble(string value)
        {
            // With the invariant culture, "2.5" reads as 2.5 even when the process culture writes
            // decimal commas.
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static void WriteGeometry(GeometryResultsData resultData)
        {
            // Values are written with decimal points, so the comma between values stays
            // unambiguous: 3.14 and 2 become "3.14,2".
            Console.WriteLine(string.Join(",", resultData.GeometryRealValues.Select(v => v.ToString(CultureInfo.InvariantCulture))));
        }
    }
}
