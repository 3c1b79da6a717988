/*
 * Strips input to digits and verifies the check digits of Brazilian CPF (11 digits) and CNPJ (14
 * digits). The validators read each character as a digit, so callers pass Digits output.
 */
namespace IxteNo.Services;

public static class Docs
{
    public static string Digits(string? s) => new(((s ?? "").Where(char.IsDigit)).ToArray());

    public static bool ValidCpf(string d)
    {
        // Numbers made of one repeated digit are rejected, even though they pass the arithmetic.
        if (d.Length != 11 || d.Distinct().Count() == 1) return false;
        int Dv(int len){int sum=0;for(int i=0;i<len;i++)sum+=(d[i]-'0')*(len+1-i);int r=(sum*10)%11;return r==10?0:r;}
        return Dv(9) == d[9]-'0' && Dv(10) == d[10]-'0';
    }

    public static bool ValidCnpj(string d)
    {
        if (d.Length != 14 || d.Distinct().Count() == 1) return false;
        int Dv(int len){
            int[] w = len==12 ? new[]{5,4,3,2,9,8,7,6,5,4,3,2} : new[]{6,5,4,3,2,9,8,7,6,5,4,3,2};
            int sum=0;for(int i=0;i<len;i++)sum+=(d[i]-'0')*w[i];
            int r=sum%11;return r<2?0:11-r;}
        return Dv(12) == d[12]-'0' && Dv(13) == d[13]-'0';
    }
}
