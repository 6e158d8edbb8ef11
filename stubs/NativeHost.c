/* Stand-in for the native host plug-in that loads the component (not the real host): gcc builds it under the
   file name that the DllImports use. Each export hands the call on to the handler that stubs/Host.cs registers. */
static void (*Print)(unsigned char Source, const char *Message);
static void (*SetFormListItem)(unsigned char ListID);
static const char *(*ChooseParentReference)(void *Data, void *Parent);

void RegisterHostHandlers(void *P, void *S, void *C) {
    Print = P;
    SetFormListItem = S;
    ChooseParentReference = C;
}

void _D_PRINT(unsigned char Source, const char *Message) { Print(Source, Message); }

void BatchRefEditor_SetFormListItem(unsigned char ListID) { SetFormListItem(ListID); }

const char *BatchRefEditor_ChooseParentReference(void *Data, void *Parent) { return ChooseParentReference(Data, Parent); }
