/*
 * Converts coordinates between B/L and x/y through one shared transformer built from a JSON file
 * beside the program. The static field is filled when the class is first used and again on each
 * ReLoad, and transType picks FourParamCoorTrans (1), SevenParamCoorTrans (3) or
 * SevenFourParamCoorTrans (4). When the file is missing, empty or unreadable, or names another
 * type, the field stays null and Trans and RevTrans hand their inputs back unchanged.
 */
using System;
using System.Json;

namespace City.Common.Bms.Param74
{
    public static class CoorTrans
    {
        private static CoorTransBase coorTrans = CreateInstance();

        /// <summary>
        /// The config is read from the folder of the running program rather than the working
        /// directory.
        /// </summary>
        private static string GetConfigFilePath()
        {
            string strConfigFilePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');   //当前程序所在的文件夹
            // Trimming trailing separators first leaves exactly one backslash, so a base of
            // D:\map\ gives D:\map\trans_params.json.
            return strConfigFilePath + "\\trans_params.json";
        }

        private static CoorTransBase CreateInstance()
        {
            string jsonConfig = string.Empty;
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(GetConfigFilePath(), System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
                    {
                        jsonConfig = sr.ReadToEnd();
                    }
                }

                // An empty file yields no transformer, the same as a read or parse failure.
                if (string.IsNullOrEmpty(jsonConfig))
                {
                    return null;
                }

                TransParameter transParam = new TransParameter();
                JsonObject json = (JsonObject)JsonObject.Parse(jsonConfig);

                // These four top-level keys are read in every case; a missing key or a value that
                // will not convert throws, and the empty catch below turns that into a null
                // result.
                transParam.ellipseType = (int)json["ellipseType"];
                transParam.middleLine = (double)json["middleLine"];
                transParam.transType = (int)json["transType"];
                transParam.rev = (int)json["rev"];

                // Type 4 with a seven_four object reads both parameter sets from inside it; every
                // other case, type 4 without that object included, reads four_param and
                // seven_param from the top level, so both blocks are needed there whatever
                // transType is.
                if (transParam.transType == 4 && json.HasProperty("seven_four"))
                {
                    JsonObject params_ = (JsonObject)json["seven_four"];

                    transParam.four_param = new FourParam();
                    transParam.four_param.x_off = (double)params_["four_param"]["x_off"];
                    transParam.four_param.y_off = (double)params_["four_param"]["y_off"];
                    transParam.four_param.angle = (double)params_["four_param"]["angle"];
                    transParam.four_param.m     = (double)params_["four_param"]["m"];

                    transParam.seven_param = new SevenParam();
                    transParam.seven_param.x_off = (double)params_["seven_param"]["x_off"];
                    transParam.seven_param.y_off = (double)params_["seven_param"]["y_off"];
                    transParam.seven_param.z_off = (double)params_["seven_param"]["z_off"];
                    transParam.seven_param.x_angle = (double)params_["seven_param"]["x_angle"];
                    transParam.seven_param.y_angle = (double)params_["seven_param"]["y_angle"];
                    transParam.seven_param.z_angle = (double)params_["seven_param"]["z_angle"];
                    transParam.seven_param.m     = (double)params_["seven_param"]["m"];
                }
                else
                {
                    transParam.four_param = new FourParam();
                    transParam.four_param.x_off = (double)json["four_param"]["x_off"];
                    transParam.four_param.y_off = (double)json["four_param"]["y_off"];
                    transParam.four_param.angle = (double)json["four_param"]["angle"];
                    transParam.four_param.m     = (double)json["four_param"]["m"];

                    transParam.seven_param = new SevenParam();
                    transParam.seven_param.x_off = (double)json["seven_param"]["x_off"];
                    transParam.seven_param.y_off = (double)json["seven_param"]["y_off"];
                    transParam.seven_param.z_off = (double)json["seven_param"]["z_off"];
                    transParam.seven_param.x_angle = (double)json["seven_param"]["x_angle"];
                    transParam.seven_param.y_angle = (double)json["seven_param"]["y_angle"];
                    transParam.seven_param.z_angle = (double)json["seven_param"]["z_angle"];
                    transParam.seven_param.m     = (double)json["seven_param"]["m"];
                }

                // Any transType other than 1, 3 or 4 falls through to the final null.
                if (transParam.transType == 1)
                {
                    return new FourParamCoorTrans(transParam);
                }
                else if (transParam.transType == 3)
                {
                    return new SevenParamCoorTrans(transParam);
                }
                else if (transParam.transType == 4)
                {
                    return new SevenFourParamCoorTrans(transParam);
                }
            }
            catch
            {
            }
            return null;
        }

        public static TransParameter TransParameter
        {
            get
            {
                // Null whenever no transformer was built.
                if (coorTrans == null) return null;
                return coorTrans.transParam;
            }
        }

        public static void ReLoad()
        {
            // A reload that fails sets the field to null, which turns Trans and RevTrans into
            // pass-throughs until a later reload succeeds.
            coorTrans = CreateInstance();
        }

        public static void Trans(double B, double L, out double x, out double y)
        {
            // Identity default: with no transformer, Trans(30, 120) gives x = 30 and y = 120.
            x = B; y = L;
            if (coorTrans != null)
            {
                coorTrans.Trans(B, L, out x, out y);
            }
        }

        public static void RevTrans(double x, double y, out double B, out double L)
        {
            // The same pass-through rule holds in the reverse direction.
            B = x; L = y;
            if (coorTrans != null)
            {
                coorTrans.RevTrans(x, y, out B, out L);
            }
        }
    }

}
