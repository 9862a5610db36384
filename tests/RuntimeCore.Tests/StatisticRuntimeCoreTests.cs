/*
 * Checks the statistic core in two ways: by comparing its definition and language bindings, and by
 * running its C code. Dataset and the test snippets produce C statements, and Expect hands them to
 * Run. Run wraps them in a main after the core's source template, then compiles and runs the
 * program with cc through Execute. Expect then compares the space-separated numbers the program
 * prints with the expected values, in order.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using RuntimeCore.Statistic;
using Xunit;

namespace RuntimeCore.Tests;

public sealed class StatisticRuntimeCoreTests
{
    private static readonly IRuntimeCore Core = new StatisticRuntimeCore();
    /// <summary>
    /// The order matters, because the test compares this sequence element by element with
    /// SuppliedLanguages.
    /// </summary>
    private static readonly string[] Languages = ["basic", "pascal", "cobol", "c"];

    [Fact]
    public void DefinitionDescribesTheCore()
    {
        var definition = Core.Definition;
        Assert.Equal("statistic", definition.Id);
        Assert.Equal("Statistic", definition.Name);
        Assert.NotEmpty(definition.Description);
        Assert.Empty(definition.Requires);
        Assert.Equal(41, definition.Functions.Count);
        Assert.All(definition.Functions, function => Assert.StartsWith("rb_stat_", function));
        Assert.Equal(Languages, definition.SuppliedLanguages);
    }

    [Theory]
    [InlineData("basic", "STAT_MEAN", "STAT_NORMAL")]
    [InlineData("pascal", "StatMean", "STAT_NORMAL")]
    [InlineData("cobol", "STAT-MEAN", "STAT-NORMAL")]
    [InlineData("c", "rb_stat_mean", "STAT_NORMAL")]
    public void BindingNamesEachFunctionInTheLanguagesWay(string language, string mean, string normal)
    {
        var binding = Core.LanguageBindings[language]();
        Assert.Equal(language, binding.Language);
        var functions = binding.Members.Where(member => member.Kind == RuntimeLanguageMemberKind.Function).ToList();
        // The function members must name the C functions in the same order as
        // Definition.Functions, not just the same set.
        Assert.Equal(Core.Definition.Functions, functions.Select(function => function.CFunction));
        Assert.All(functions, function => Assert.False(string.IsNullOrEmpty(function.Description)));
        var meanMember = functions.Single(function => function.Name == mean);
        Assert.Equal("rb_stat_mean", meanMember.CFunction);
        Assert.Single(meanMember.Parameters);
        var constants = binding.Members.Where(member => member.Kind == RuntimeLanguageMemberKind.Constant).Select(member => member.Name);
        // Each binding must have exactly three constants, in this order; for cobol, "STAT-NORMAL"
        // gives "STAT-BINOMIAL" and "STAT-POISSON".
        Assert.Equal([normal, normal.Replace("NORMAL", "BINOMIAL"), normal.Replace("NORMAL", "POISSON")], constants);
    }

    [Fact]
    public void EachFunctionHasAsManyParametersAsItsCFunction()
    {
        // Finds static function definitions at the start of a line in the template and counts the
        // parameters of each. "void" or an empty list counts as 0, and anything else as its comma
        // count plus one, so "(int h,double v)" gives 2. ToDictionary throws if a name matches
        // twice.
        var arities = Regex.Matches(Core.GetSourceTemplate(new()), @"^static [\w ]+?\*?(rb_stat_\w+)\(([^)]*)\)", RegexOptions.Multiline)
            .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value is "void" or "" ? 0 : match.Groups[2].Value.Split(',').Length);
        foreach (var language in Languages)
        {
            foreach (var function in Core.LanguageBindings[language]().Members.Where(member => member.Kind == RuntimeLanguageMemberKind.Function))
            {
                // A function that the regex did not find throws KeyNotFoundException here rather
                // than failing the assertion.
                Assert.True(arities[function.CFunction!] == function.Parameters.Count, $"{language} {function.Name}");
            }
        }
    }

    [Fact]
    public void DatasetsHoldAndReleaseValues()
        => Expect("""
            int h=rb_stat_data_create();
            printf("%d %d %d %d ",h,rb_stat_data_add(h,1.5),rb_stat_data_add(h,2.5),rb_stat_data_count(h));
            printf("%g %d %d ",rb_stat_data_get(h,1),rb_stat_data_clear(h),rb_stat_data_count(h));
            printf("%d %d %d",rb_stat_data_destroy(h),rb_stat_data_destroy(h),rb_stat_data_create());
            """, 1, 1, 1, 2, 2.5, 1, 0, 1, 0, 1);

    [Fact]
    public void DescriptiveStatistics()
        => Expect(Dataset("h", 2, 4, 4, 4, 5, 5, 7, 9) + """
            printf("%.12g %.12g %.12g %.12g ",rb_stat_mean(h),rb_stat_median(h),rb_stat_mode(h),rb_stat_trimmed_mean(h,0.125));
            printf("%.12g %.12g %.12g %.12g ",rb_stat_variance(h,0),rb_stat_variance(h,1),rb_stat_std_dev(h,0),rb_stat_quantile(h,0.3));
            printf("%.12g %.12g %.12g %.12g",rb_stat_percentile(h,90),rb_stat_iqr(h),rb_stat_skewness(h),rb_stat_kurtosis(h));
            """, 5, 4.5, 4, 4.833333333333, 4, 4.571428571429, 2, 4, 7.6, 1.5, 0.818487553357, 0.940625);

    [Fact]
    public void CovarianceAndCorrelation()
        => Expect(Dataset("x", 1, 2, 3, 4, 5) + Dataset("y", 2, 1, 4, 4, 7) + """
            printf("%.12g %.12g %.12g %.12g",rb_stat_covariance(x,y,1),rb_stat_covariance(x,y,0),rb_stat_pearson(x,y),rb_stat_spearman(x,y));
            """, 3.25, 2.6, 0.892843665666, 0.872081599272);

    [Fact]
    public void LinearRegression()
        => Expect(Dataset("x", 1, 2, 3, 4, 5) + Dataset("y", 2.1, 3.9, 6.2, 7.8, 10.1) + """
            printf("%d %.12g %.12g %.12g",rb_stat_linear_regression(x,y),rb_stat_regression_slope(),rb_stat_regression_intercept(),rb_stat_regression_r_squared());
            """, 1, 1.99, 0.05, 0.997305328901);

    [Fact]
    public void PolynomialFit()
        => Expect(Dataset("x", 0, 1, 2, 3, 4) + Dataset("y", 1, 2.9, 9.2, 19.1, 32.8) + """
            printf("%d %.12g %.12g %.12g",rb_stat_poly_fit(x,y,2),rb_stat_poly_coefficient(0),rb_stat_poly_coefficient(1),rb_stat_poly_coefficient(2));
            """, 1, 0.925714285714, 0.208571428571, 1.942857142857);

    [Fact]
    public void CurveFitFindsTheParameters()
        => Expect(Dataset("x", 0, 1, 2, 3, 4, 5) + """
            int y=rb_stat_data_create();for(int i=0;i<6;i++)rb_stat_data_add(y,2*exp(0.3*i));
            printf("%d %.8g %.8g",rb_stat_curve_fit("A*exp(B*X)",x,y,2),rb_stat_curve_parameter(0),rb_stat_curve_parameter(1));
            """, 1, 2, 0.3);

    [Fact]
    public void LinearAndCubicSplineInterpolation()
        => Expect(Dataset("x", 0, 1, 2, 3) + Dataset("y", 0, 1, 8, 27) + """
            printf("%.12g %.12g",rb_stat_interpolate(x,y,1.5,0),rb_stat_interpolate(x,y,1.5,1));
            """, 4.5, 3.15);

    [Fact]
    public void WelchAndChiSquareTests()
        => Expect(Dataset("a", 5.1, 4.9, 5.6, 5.8, 6.0, 5.2) + Dataset("b", 4.2, 4.8, 4.4, 5.0, 4.6) + Dataset("o", 18, 22, 20, 40) + Dataset("e", 25, 25, 25, 25) + """
            printf("%.12g %.12g ",rb_stat_t_test(a,b),rb_stat_t_test_p_value());
            printf("%.12g %.12g",rb_stat_chi_square_test(o,e),rb_stat_chi_square_p_value());
            """, 3.686048903872, 0.005127207213, 12.32, 0.006363629995);

    [Fact]
    public void Distributions()
        => Expect("""
            printf("%.12g %.12g %.12g ",rb_stat_pdf(STAT_NORMAL,1,0,2),rb_stat_cdf(STAT_NORMAL,1,0,2),rb_stat_ppf(STAT_NORMAL,0.975,0,1));
            printf("%.12g %.12g %.12g ",rb_stat_pdf(STAT_BINOMIAL,3,10,0.4),rb_stat_cdf(STAT_BINOMIAL,3,10,0.4),rb_stat_ppf(STAT_BINOMIAL,0.5,10,0.4));
            printf("%.12g %.12g %.12g",rb_stat_pdf(STAT_POISSON,2,3.5,0),rb_stat_cdf(STAT_POISSON,2,3.5,0),rb_stat_ppf(STAT_POISSON,0.9,3.5,0));
            """, 0.176032663382, 0.691462461274, 1.959963984540, 0.214990848, 0.3822806016, 4, 0.184958973462, 0.320847198862, 6);

    [Fact]
    public void SamplingDrawsFromTheSource()
        => Expect(Dataset("h", 1, 2, 3, 4, 5, 6, 7, 8, 9, 10) + """
            int all=rb_stat_sample(h,10,0),some=rb_stat_sample(h,20,1),inside=1;
            for(int i=0;i<20;i++){double v=rb_stat_data_get(some,i);inside&=v>=1&&v<=10&&v==floor(v);}
            printf("%d %d %d %d %d ",rb_stat_data_count(all),rb_stat_data_count(some),inside,rb_stat_sample(h,11,0),rb_stat_data_count(h));
            for(int i=0;i<10;i++)printf("%g ",rb_stat_quantile(all,i/9.0));
            """, 10, 20, 1, 0, 10, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10);

    [Fact]
    public void MovingAverageAndAutocorrelation()
        => Expect(Dataset("h", 1, 2, 3, 4, 5) + """
            int m=rb_stat_moving_average(h,3);
            printf("%d %g %g %g %.12g",rb_stat_data_count(m),rb_stat_data_get(m,0),rb_stat_data_get(m,1),rb_stat_data_get(m,2),rb_stat_autocorrelation(h,1));
            """, 3, 2, 3, 4, 0.4);

    [Fact]
    public void QuadraticRoots()
        => Expect("""
            printf("%d %.12g %.12g %.12g",rb_stat_quadratic(2,-6,4),rb_stat_quadratic_root(0),rb_stat_quadratic_root(1),rb_stat_quadratic_root(2));
            """, 2, 1, 2, double.NaN);

    [Fact]
    public void DatasetsRejectBadHandlesValuesAndOverflow()
        => Expect(Dataset("h", 1) + """
            int e=rb_stat_data_create();
            printf("%d %d %g %g ",rb_stat_data_add(99,1),rb_stat_data_count(0),rb_stat_mean(17),rb_stat_data_get(h,1));
            printf("%d %d ",rb_stat_data_add(h,NAN),rb_stat_data_count(h));
            printf("%g %g %g %g ",rb_stat_mean(e),rb_stat_median(e),rb_stat_variance(e,0),rb_stat_variance(h,1));
            for(int i=1;i<8192;i++)rb_stat_data_add(h,i);
            printf("%d %d ",rb_stat_data_add(h,1),rb_stat_data_count(h));
            int last=0;for(int i=0;i<14;i++)last=rb_stat_data_create();
            printf("%d %d %d %d",last,rb_stat_data_create(),rb_stat_moving_average(h,2),rb_stat_sample(h,1,1));
            """, 0, 0, double.NaN, double.NaN, 0, 1, double.NaN, double.NaN, double.NaN, double.NaN, 0, 8192, 16, 0, 0, 0);

    [Fact]
    public void FunctionsRejectArgumentsOutOfRange()
        => Expect(Dataset("h", 1, 2, 3, 4) + Dataset("x", 0, 2, 1, 3) + """
            printf("%g %g %g %g ",rb_stat_trimmed_mean(h,0.5),rb_stat_trimmed_mean(h,-0.1),rb_stat_quantile(h,1.5),rb_stat_percentile(h,-1));
            printf("%g %d %d %g",rb_stat_interpolate(x,h,1.5,0),rb_stat_curve_fit("A*X+",h,h,1),rb_stat_quadratic(1,0,1),rb_stat_quadratic_root(0));
            """, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 0, 0, double.NaN);

    /// <summary>
    /// Uses the "R" format with the invariant culture so that C receives a round-tripping literal
    /// with a decimal point.
    /// </summary>
    private static string Dataset(string name, params double[] values)
        => $"int {name}=rb_stat_data_create();" + string.Concat(values.Select(value => $"rb_stat_data_add({name},{value.ToString("R", CultureInfo.InvariantCulture)});")) + "\n";

    /// <summary>
    /// Tokens containing "nan" cover both the nan and -nan forms that printf can print. The
    /// tolerance is relative to the expected value but never below 1e-9, so 0.4 allows 1e-9 and
    /// 8192 allows about 8.2e-6.
    /// </summary>
    private static void Expect(string body, params double[] expected)
    {
        var actual = Run(body).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(text => text.Contains("nan") ? double.NaN : double.Parse(text, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(expected.Length, actual.Length);
        for (var i = 0; i < expected.Length; i++)
        {
            Assert.True(double.IsNaN(expected[i]) ? double.IsNaN(actual[i]) : Math.Abs(expected[i] - actual[i]) <= 1e-9 * Math.Max(1, Math.Abs(expected[i])), $"value {i}: expected {expected[i]}, got {actual[i]}");
        }
    }

    private static string Run(string body)
    {
        var directory = Directory.CreateTempSubdirectory("statistic").FullName;
        var source = Path.Combine(directory, "program.c");
        var program = Path.Combine(directory, "program");
        // The template comes first, so the body can call its functions and use its constants
        // inside main.
        File.WriteAllText(source, Core.GetSourceTemplate(new()) + "\n#include <stdio.h>\nint main(void){\n" + body + "\nreturn 0;}\n");
        // -lm links the C math library needed for exp and floor, and the compiler's output becomes
        // the assertion message.
        var (built, errors) = Execute("cc", source, "-lm", "-o", program);
        Assert.True(built == 0, errors);
        var (exit, output) = Execute(program);
        Assert.Equal(0, exit);
        Directory.Delete(directory, true);
        return output;
    }

    private static (int ExitCode, string Output) Execute(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Reading stdout asynchronously while stderr is drained synchronously keeps either pipe
        // from filling up and stalling the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors);
    }
}
