/* user32 de remplacement : tient lieu des deux fonctions de user32.dll de Windows que le launcher
   appelle pour déplacer sa fenêtre (Mono n'a pas ReleaseCapture). Elles ne font rien : la fenêtre
   ne se déplace pas ici. Mono la trouve en libuser32.so par LD_LIBRARY_PATH. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *fenetre, int message, int w, int l) { return 0; }
