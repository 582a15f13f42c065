// Stand-in for the maker's ppsvgmgr.exe, which PPHttpWebSignMgr's SaveSignImageDataAsSVGFile runs
// and which is neither in the repository nor served: it reads %APPDATA%\ppsvgmgr.ini as that
// method writes it and draws the pen points as SVG strokes into the file named by its argument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PPSVGMgr
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ppsvgmgr <output svg file>");
                return 1;
            }
            string strIniFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ppsvgmgr.ini");
            Dictionary<string, string> settings = ReadSettings(strIniFilePath);
            File.WriteAllText(args[0], ToSvg(settings), new UTF8Encoding(false));
            return 0;
        }

        static Dictionary<string, string> ReadSettings(string strIniFilePath)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(strIniFilePath))
            {
                int nEqual = line.IndexOf('=');
                if (nEqual > 0)
                {
                    settings[line.Substring(0, nEqual).Trim()] = line.Substring(nEqual + 1).Trim();
                }
            }
            return settings;
        }

        static double Value(Dictionary<string, string> settings, string key)
        {
            return double.Parse(settings[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// HW points map from the HW area onto the UI area, whose left/top become the SVG origin.
        /// PenStyle 0 draws each segment with its pressure (HWPtP of HWPtMaxP, in SVGMaxP steps);
        /// otherwise a stroke is one polyline of the fixed width. HWPtUp ends a stroke.
        /// </summary>
        static string ToSvg(Dictionary<string, string> settings)
        {
            bool bPressure = Value(settings, "PenStyle") == 0;
            double dblWidth = Value(settings, "PenWidth") * 10 / Value(settings, "PenWidthLevels");
            double dblSvgMaxP = Value(settings, "SVGMaxP");
            double dblHWMaxP = Math.Max(1, Value(settings, "HWPtMaxP"));
            double dblScaleX = Value(settings, "UIArea_Width") / Value(settings, "HWArea_Width");
            double dblScaleY = Value(settings, "UIArea_Height") / Value(settings, "HWArea_Height");
            int nTotalPts = (int)Value(settings, "HWTotalPts");

            var body = new StringBuilder();
            var stroke = new List<double[]>();
            double dblRight = 0, dblBottom = 0;
            for (int i = 1; i <= nTotalPts; i++)
            {
                double x = (Value(settings, "HWPtX" + i) - Value(settings, "HWArea_Left")) * dblScaleX - Value(settings, "UIArea_Left");
                double y = (Value(settings, "HWPtY" + i) - Value(settings, "HWArea_Top")) * dblScaleY - Value(settings, "UIArea_Top");
                double p = Math.Round(Value(settings, "HWPtP" + i) * dblSvgMaxP / dblHWMaxP) / dblSvgMaxP;
                stroke.Add(new[] { x, y, p });
                dblRight = Math.Max(dblRight, x + dblWidth);
                dblBottom = Math.Max(dblBottom, y + dblWidth);
                if (Value(settings, "HWPtUp" + i) == 1 || i == nTotalPts)
                {
                    WriteStroke(body, stroke, bPressure, dblWidth);
                    stroke.Clear();
                }
            }

            var svg = new StringBuilder();
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0:0.##}\" height=\"{1:0.##}\" viewBox=\"0 0 {0:0.##} {1:0.##}\">",
                Math.Ceiling(dblRight), Math.Ceiling(dblBottom)));
            svg.Append(body);
            svg.AppendLine("</svg>");
            return svg.ToString();
        }

        static void WriteStroke(StringBuilder body, List<double[]> stroke, bool bPressure, double dblWidth)
        {
            if (bPressure)
            {
                for (int i = 1; i < stroke.Count; i++)
                {
                    body.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "<line x1=\"{0:0.##}\" y1=\"{1:0.##}\" x2=\"{2:0.##}\" y2=\"{3:0.##}\" stroke=\"black\" stroke-width=\"{4:0.##}\" stroke-linecap=\"round\"/>",
                        stroke[i - 1][0], stroke[i - 1][1], stroke[i][0], stroke[i][1], dblWidth * Math.Max(stroke[i][2], 0.1)));
                }
                return;
            }
            var points = new StringBuilder();
            foreach (double[] point in stroke)
            {
                points.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##} ", point[0], point[1]));
            }
            body.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "<polyline points=\"{0}\" fill=\"none\" stroke=\"black\" stroke-width=\"{1:0.##}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>",
                points.ToString().TrimEnd(), dblWidth));
        }
    }
}
