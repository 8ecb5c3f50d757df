namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// Resolves the highest roof over a board column.
    /// </summary>
    internal interface IRoofSampler
    {
        /// <summary>
        /// Samples at a horizontal position given only by x and z.
        /// </summary>
        float SampleRoof(float x, float z);
    }
}
