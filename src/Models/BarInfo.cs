/*
 * Plain public fields into which GetData deserializes each bar of the server's JSON array, matched
 * by field name.
 */
using System;

namespace TellaLor.Models
{
    class BarInfo
    {
        public double o;
        public double h;
        public double l;
        public double c;
        public DateTime t;
        public string i;
        public int r;
        public int g;
        public int rh;
        public int gh;
        public double v;
    }
}
