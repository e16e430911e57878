/* Stand-in for sherpa-onnx's C API: the two result-JSON functions SherpaLang.cs calls after every
   decode. The stand-in recognizer recognizes nothing, so the result is empty text in no language. */
#include <stdlib.h>
#include <string.h>

const char *SherpaOnnxGetOfflineStreamResultAsJson(const void *stream)
{
    (void)stream;
    return strdup("{\"text\":\"\",\"lang\":\"\",\"tokens\":[],\"timestamps\":[]}");
}

void SherpaOnnxDestroyOfflineStreamResultJson(const char *json)
{
    free((void *)json);
}
