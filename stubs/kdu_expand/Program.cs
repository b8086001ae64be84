// Stand-in for Kakadu's kdu_expand.exe: decodes the JPEG 2000 image given with -i into the BMP given with -o,
// handing the decoding on to Magick.NET. On failure it writes the reason to standard error and exits with -1.
using ImageMagick;
using System;

namespace kdu_expand
{
   class Program
   {
      static int Main (string[] args)
      {
         string input=null;
         string output=null;
         // Other flags, such as -reduce, are skipped with their value here, whereas Kakadu's
         // kdu_expand applies them.
         for (int i=0; i<args.Length-1; i+=2)
         {
            if (args[i]=="-i")
               input=args[i+1];
            else if (args[i]=="-o")
               output=args[i+1];
         }

         try
         {
            using (MagickImage image=new MagickImage(input))
            {
               if (image.Format!=MagickFormat.Jp2 && image.Format!=MagickFormat.J2k)
                  throw new Exception(String.Format("{0} is not a JPEG 2000 image", input));
               image.Write(output, MagickFormat.Bmp3);
            }
            return 0;
         } catch (Exception e)
         {
            Console.Error.WriteLine(e.Message);
            return -1;
         }
      }
   }
}
