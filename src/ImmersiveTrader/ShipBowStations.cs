/*
 * Holds fixed ship-local positions for the trader's bow stations as two jagged tables, one per
 * boat type. The outer index picks a layout and the inner index picks a station. Stations come in
 * groups of three that share one z value; y rises inside each group, z rises from group to group,
 * and x shrinks overall as z grows. Nothing here computes anything, so callers index straight into
 * the arrays and must bound-check against each layout's own Length. The fields are readonly only
 * as references, so writing into an element changes the table for every later reader, though
 * reading a Vector3 element yields a copy.
 */
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Ship-local bow station offsets for the trader, per boat and per layout.
    /// </summary>
    internal static class ShipBowStations
    {
        /// <summary>
        /// Three layouts of 39 stations each, in 13 groups of three. In the first layout z runs
        /// from 3.25 to 4.55 in steps of about 0.108, in the second from 3.0 to 4.4 in steps of
        /// about 0.117, and in the third from 2.78 to 4.22 in steps of 0.12. Each later layout
        /// starts at a smaller z and a lower y: the first stations sit at y 0.7693, 0.5466 and
        /// 0.3354.
        /// </summary>
        internal static readonly Vector3[][] Karve =
        {
            new[] {
                new Vector3(0.7416f, 0.76930f, 3.25000f), new Vector3(0.7389f, 0.8035f, 3.25000f), new Vector3(0.7362f, 0.8377f, 3.25000f),
                new Vector3(0.7014f, 0.76990f, 3.35830f), new Vector3(0.6969f, 0.8275f, 3.35830f), new Vector3(0.6924f, 0.8851f, 3.35830f),
                new Vector3(0.6568f, 0.77940f, 3.46670f), new Vector3(0.6544f, 0.85140f, 3.46670f), new Vector3(0.6493f, 0.92340f, 3.46670f),
                new Vector3(0.6103f, 0.80340f, 3.57500f), new Vector3(0.6079f, 0.87540f, 3.57500f), new Vector3(0.6055f, 0.94740f, 3.57500f),
                new Vector3(0.5593f, 0.83270f, 3.68330f), new Vector3(0.5572f, 0.90470f, 3.68330f), new Vector3(0.5551f, 0.97670f, 3.68330f),
                new Vector3(0.5046f, 0.87070f, 3.79170f), new Vector3(0.503f, 0.94270f, 3.79170f), new Vector3(0.5043f, 1.0147f, 3.79170f),
                new Vector3(0.453f, 0.90950f, 3.90000f), new Vector3(0.4543f, 0.98150f, 3.90000f), new Vector3(0.4557f, 1.0535f, 3.90000f),
                new Vector3(0.4043f, 0.94830f, 4.00830f), new Vector3(0.4057f, 1.0203f, 4.00830f), new Vector3(0.4071f, 1.0923f, 4.00830f),
                new Vector3(0.3474f, 1.0111f, 4.11670f), new Vector3(0.3487f, 1.0831f, 4.11670f), new Vector3(0.3506f, 1.1551f, 4.11670f),
                new Vector3(0.2883f, 1.075f, 4.22500f), new Vector3(0.2938f, 1.147f, 4.22500f), new Vector3(0.3026f, 1.219f, 4.22500f),
                new Vector3(0.2371f, 1.1388f, 4.33330f), new Vector3(0.2458f, 1.2108f, 4.33330f), new Vector3(0.2545f, 1.2828f, 4.33330f),
                new Vector3(0.191f, 1.219f, 4.44170f), new Vector3(0.1998f, 1.291f, 4.44170f), new Vector3(0.2085f, 1.363f, 4.44170f),
                new Vector3(0.1373f, 1.3437f, 4.55000f), new Vector3(0.1438f, 1.4157f, 4.55000f), new Vector3(0.1503f, 1.4877f, 4.55000f),
            },
            new[] {
                new Vector3(0.836f, 0.5466f, 3f), new Vector3(0.8435f, 0.5808f, 3f), new Vector3(0.8409f, 0.615f, 3f),
                new Vector3(0.7906f, 0.5398f, 3.11670f), new Vector3(0.8017f, 0.5974f, 3.11670f), new Vector3(0.7974f, 0.655f, 3.11670f),
                new Vector3(0.7519f, 0.5478f, 3.23330f), new Vector3(0.7595f, 0.6198f, 3.23330f), new Vector3(0.7538f, 0.6918f, 3.23330f),
                new Vector3(0.7025f, 0.5736f, 3.35000f), new Vector3(0.7105f, 0.6456f, 3.35000f), new Vector3(0.7082f, 0.7176f, 3.35000f),
                new Vector3(0.6529f, 0.5994f, 3.46670f), new Vector3(0.6604f, 0.6714f, 3.46670f), new Vector3(0.658f, 0.7434f, 3.46670f),
                new Vector3(0.6022f, 0.6252f, 3.58330f), new Vector3(0.6103f, 0.6972f, 3.58330f), new Vector3(0.6079f, 0.7692f, 3.58330f),
                new Vector3(0.548f, 0.6582f, 3.70000f), new Vector3(0.5541f, 0.7302f, 3.70000f), new Vector3(0.552f, 0.8022f, 3.70000f),
                new Vector3(0.4958f, 0.6997f, 3.81670f), new Vector3(0.4951f, 0.7717f, 3.81670f), new Vector3(0.493f, 0.8437f, 3.81670f),
                new Vector3(0.4382f, 0.7415f, 3.93330f), new Vector3(0.436f, 0.8135f, 3.93330f), new Vector3(0.4373f, 0.8855f, 3.93330f),
                new Vector3(0.3805f, 0.7919f, 4.05000f), new Vector3(0.3818f, 0.8639f, 4.05000f), new Vector3(0.3831f, 0.9359f, 4.05000f),
                new Vector3(0.3168f, 0.8606f, 4.16670f), new Vector3(0.3181f, 0.9326f, 4.16670f), new Vector3(0.3195f, 1.0046f, 4.16670f),
                new Vector3(0.2532f, 0.9293f, 4.28330f), new Vector3(0.2545f, 1.0013f, 4.28330f), new Vector3(0.2558f, 1.0733f, 4.28330f),
                new Vector3(0.1896f, 0.9981f, 4.40000f), new Vector3(0.1944f, 1.0701f, 4.40000f), new Vector3(0.2032f, 1.1421f, 4.40000f),
            },
            new[] {
                new Vector3(0.8711f, 0.33540f, 2.78000f), new Vector3(0.877f, 0.3696f, 2.78000f), new Vector3(0.8845f, 0.4038f, 2.78000f),
                new Vector3(0.8288f, 0.3291f, 2.90000f), new Vector3(0.8387f, 0.3867f, 2.90000f), new Vector3(0.8491f, 0.4443f, 2.90000f),
                new Vector3(0.7881f, 0.3317f, 3.02000f), new Vector3(0.8004f, 0.4037f, 3.02000f), new Vector3(0.8128f, 0.4757f, 3.02000f),
                new Vector3(0.7498f, 0.3487f, 3.14000f), new Vector3(0.7622f, 0.4207f, 3.14000f), new Vector3(0.7745f, 0.4927f, 3.14000f),
                new Vector3(0.7084f, 0.3737f, 3.26000f), new Vector3(0.7213f, 0.4457f, 3.26000f), new Vector3(0.7343f, 0.5177f, 3.26000f),
                new Vector3(0.6553f, 0.4003f, 3.38000f), new Vector3(0.6703f, 0.4723f, 3.38000f), new Vector3(0.6833f, 0.5443f, 3.38000f),
                new Vector3(0.5979f, 0.4268f, 3.50000f), new Vector3(0.6156f, 0.4988f, 3.50000f), new Vector3(0.6322f, 0.5708f, 3.50000f),
                new Vector3(0.5405f, 0.4534f, 3.62000f), new Vector3(0.5582f, 0.5254f, 3.62000f), new Vector3(0.5758f, 0.5974f, 3.62000f),
                new Vector3(0.4859f, 0.4922f, 3.74000f), new Vector3(0.5035f, 0.5642f, 3.74000f), new Vector3(0.5212f, 0.6362f, 3.74000f),
                new Vector3(0.4285f, 0.5352f, 3.86000f), new Vector3(0.4499f, 0.6072f, 3.86000f), new Vector3(0.4676f, 0.6792f, 3.86000f),
                new Vector3(0.3686f, 0.5782f, 3.98000f), new Vector3(0.3929f, 0.6502f, 3.98000f), new Vector3(0.414f, 0.7222f, 3.98000f),
                new Vector3(0.3099f, 0.6413f, 4.10000f), new Vector3(0.3338f, 0.7133f, 4.10000f), new Vector3(0.3525f, 0.7853f, 4.10000f),
                new Vector3(0.2483f, 0.712f, 4.22000f), new Vector3(0.2722f, 0.784f, 4.22000f), new Vector3(0.2871f, 0.856f, 4.22000f),
            },
        };
        /// <summary>
        /// Same layout as Karve at a larger scale, with z spanning 8.6 to 12.7, 8.1 to 12.47 and
        /// 7.6 to 12.2. The first two layouts hold 39 stations in 13 groups, but the third holds 36
        /// in 12 groups. A station index up to 38, valid for the other layouts, can therefore be
        /// out of range there.
        /// </summary>
        internal static readonly Vector3[][] Longboat =
        {
            new[] {
                new Vector3(1.748f, 1.5277f, 8.60000f), new Vector3(1.7657f, 1.5847f, 8.60000f), new Vector3(2.0193f, 1.6417f, 8.60000f),
                new Vector3(1.6063f, 1.5216f, 8.94170f), new Vector3(1.6416f, 1.6176f, 8.94170f), new Vector3(1.661f, 1.7136f, 8.94170f),
                new Vector3(1.4613f, 1.5315f, 9.28330f), new Vector3(1.5123f, 1.6515f, 9.28330f), new Vector3(1.5342f, 1.7715f, 9.28330f),
                new Vector3(1.3378f, 1.5754f, 9.62500f), new Vector3(1.4819f, 1.6954f, 9.62500f), new Vector3(1.4123f, 1.8154f, 9.62500f),
                new Vector3(1.2103f, 1.6317f, 9.96670f), new Vector3(1.2518f, 1.7517f, 9.96670f), new Vector3(1.2911f, 1.8717f, 9.96670f),
                new Vector3(1.1007f, 1.7117f, 10.30830f), new Vector3(1.1269f, 1.8317f, 10.30830f), new Vector3(1.1588f, 1.9517f, 10.30830f),
                new Vector3(0.9956f, 1.812f, 10.65000f), new Vector3(1.0243f, 1.932f, 10.65000f), new Vector3(1.0986f, 2.052f, 10.65000f),
                new Vector3(0.8673f, 1.9332f, 10.99170f), new Vector3(0.8924f, 2.0532f, 10.99170f), new Vector3(0.969f, 2.1732f, 10.99170f),
                new Vector3(0.729f, 2.0807f, 11.33330f), new Vector3(0.7528f, 2.2007f, 11.33330f), new Vector3(0.8321f, 2.3207f, 11.33330f),
                new Vector3(0.5792f, 2.2582f, 11.67500f), new Vector3(0.6004f, 2.3782f, 11.67500f), new Vector3(0.6739f, 2.4982f, 11.67500f),
                new Vector3(0.3952f, 2.4635f, 12.01670f), new Vector3(0.411f, 2.5835f, 12.01670f), new Vector3(0.4847f, 2.7035f, 12.01670f),
                new Vector3(0.1759f, 2.7256f, 12.35830f), new Vector3(0.1888f, 2.8456f, 12.35830f), new Vector3(0.2611f, 2.9656f, 12.35830f),
                new Vector3(0.1207f, 2.8642f, 12.70000f), new Vector3(0.1174f, 2.9842f, 12.70000f), new Vector3(0.1127f, 3.1042f, 12.70000f),
            },
            new[] {
                new Vector3(1.8178f, 1.191f, 8.1f), new Vector3(1.842f, 1.248f, 8.1f), new Vector3(1.8626f, 1.305f, 8.1f),
                new Vector3(1.6759f, 1.1777f, 8.46420f), new Vector3(1.7166f, 1.2737f, 8.46420f), new Vector3(1.7496f, 1.3697f, 8.46420f),
                new Vector3(1.5237f, 1.1867f, 8.82830f), new Vector3(1.5741f, 1.3067f, 8.82830f), new Vector3(1.6198f, 1.4267f, 8.82830f),
                new Vector3(1.3715f, 1.2217f, 9.19250f), new Vector3(1.4213f, 1.3417f, 9.19250f), new Vector3(1.4722f, 1.4617f, 9.19250f),
                new Vector3(1.2405f, 1.2666f, 9.55670f), new Vector3(1.2916f, 1.3866f, 9.55670f), new Vector3(1.3388f, 1.5066f, 9.55670f),
                new Vector3(1.1209f, 1.321f, 9.92080f), new Vector3(1.1733f, 1.441f, 9.92080f), new Vector3(1.2076f, 1.561f, 9.92080f),
                new Vector3(1.0247f, 1.4062f, 10.28500f), new Vector3(1.0648f, 1.5262f, 10.28500f), new Vector3(1.0946f, 1.6462f, 10.28500f),
                new Vector3(0.9108f, 1.5117f, 10.64920f), new Vector3(0.9496f, 1.6317f, 10.64920f), new Vector3(0.9813f, 1.7517f, 10.64920f),
                new Vector3(0.7779f, 1.6409f, 11.01330f), new Vector3(0.8142f, 1.7609f, 11.01330f), new Vector3(0.8451f, 1.8809f, 11.01330f),
                new Vector3(0.6434f, 1.8024f, 11.37750f), new Vector3(0.6737f, 1.9224f, 11.37750f), new Vector3(0.6991f, 2.0424f, 11.37750f),
                new Vector3(0.4952f, 1.997f, 11.74170f), new Vector3(0.517f, 2.117f, 11.74170f), new Vector3(0.5353f, 2.237f, 11.74170f),
                new Vector3(0.32f, 2.2242f, 12.10580f), new Vector3(0.33f, 2.3442f, 12.10580f), new Vector3(0.3375f, 2.4642f, 12.10580f),
                new Vector3(0.1003f, 2.5146f, 12.47f), new Vector3(0.101f, 2.6346f, 12.47f), new Vector3(0.1024f, 2.7546f, 12.47f),
            },
            new[] {
                new Vector3(1.8104f, 0.857f, 7.6f), new Vector3(1.8578f, 0.914f, 7.6f), new Vector3(1.9052f, 0.971f, 7.6f),
                new Vector3(1.6504f, 0.8437f, 7.98330f), new Vector3(1.7297f, 0.9397f, 7.98330f), new Vector3(1.7952f, 1.0357f, 7.98330f),
                new Vector3(1.3604f, 0.8792f, 8.75f), new Vector3(1.4553f, 0.9992f, 8.75f), new Vector3(1.5299f, 1.1192f, 8.75f),
                new Vector3(1.2112f, 0.9161f, 9.13330f), new Vector3(1.3f, 1.0361f, 9.13330f), new Vector3(1.3715f, 1.1561f, 9.13330f),
                new Vector3(1.0817f, 0.9614f, 9.51670f), new Vector3(1.1625f, 1.0814f, 9.51670f), new Vector3(1.2287f, 1.2014f, 9.51670f),
                new Vector3(0.9624f, 1.0161f, 9.9f), new Vector3(1.0369f, 1.1361f, 9.9f), new Vector3(1.1f, 1.2561f, 9.9f),
                new Vector3(0.8708f, 1.1058f, 10.28330f), new Vector3(0.9404f, 1.2258f, 10.28330f), new Vector3(1.0019f, 1.3458f, 10.28330f),
                new Vector3(0.7697f, 1.2179f, 10.66670f), new Vector3(0.8331f, 1.3379f, 10.66670f), new Vector3(0.885f, 1.4579f, 10.66670f),
                new Vector3(0.6481f, 1.3539f, 11.05f), new Vector3(0.6989f, 1.4739f, 11.05f), new Vector3(0.7453f, 1.5939f, 11.05f),
                new Vector3(0.5233f, 1.5303f, 11.43330f), new Vector3(0.568f, 1.6503f, 11.43330f), new Vector3(0.608f, 1.7703f, 11.43330f),
                new Vector3(0.3806f, 1.7407f, 11.81670f), new Vector3(0.4144f, 1.8607f, 11.81670f), new Vector3(0.4454f, 1.9807f, 11.81670f),
                new Vector3(0.2266f, 1.9993f, 12.2f), new Vector3(0.2413f, 2.1193f, 12.2f), new Vector3(0.2569f, 2.2393f, 12.2f),
            },
        };
    }
}
